using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace SessionRecording.Messages
{
}
