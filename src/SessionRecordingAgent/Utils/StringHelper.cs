/*
 * Turns message text into typed objects with Newtonsoft.Json, tracing each failure with an
 * optional prefix. DeserializeFromBase64String first decodes base64 to UTF-8 text with
 * ConvertFromBase64ToString, then passes that text to DeserializeFromJsonString. Both
 * deserializers rethrow parse errors and throw ArgumentNullException on null or empty input. The
 * converter instead swallows bad base64 and returns an empty string, so a malformed base64 payload
 * reaches the caller as the JSON deserializer's empty-input exception.
 */
using Obrotro.Diagnostics.Tracing;
using Newtonsoft.Json;
using System.Text;
using SessionRecording;
using static SessionRecording.SREndPointTraceModuleInstaller;

namespace SessionRecordingAgent.Utils
{
    public static class StringHelper
    {
        public static T? DeserializeFromBase64String<T>(this string base64String, string tracePrefix = "")
        {
            T? result;
            if (!string.IsNullOrEmpty(base64String))
            {
                try
                {
                    // The trace prefix is not passed to the inner calls, so their traces carry no
                    // prefix.
                    result = DeserializeFromJsonString<T>(ConvertFromBase64ToString(base64String));
                }
                catch (Exception ex)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(tracePrefix + " Exception occurred in DeserializeFromBase64String : " + ex.ToString());
                    // A bare throw keeps the original stack trace after the failure is traced.
                    throw;
                }
            }
            else
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(tracePrefix + " Base64 string is null or empty, cannot deserialize.");
                throw new ArgumentNullException("SrContext string is null or empty in the message");
            }
            return result;
        }

        public static T? DeserializeFromJsonString<T>(this string jsonString, string tracePrefix = "")
        {
            T? result;
            if (!string.IsNullOrEmpty(jsonString))
            {
                try
                {
                    // Deserialize the JSON string into the specified type
                    result = JsonConvert.DeserializeObject<T>(jsonString);
                }
                catch (Exception ex)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(tracePrefix + " Exception occurred in DeserializeFromString : " + ex.ToString());
                    throw;
                }
            }
            else
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(tracePrefix + " JSON string is null or empty, cannot deserialize.");
                throw new ArgumentNullException("JSON string is null or empty in the message");
            }
            // This can be null even on success, for example when the JSON text is the literal
            // null.
            return result;
        }
        public static string ConvertFromBase64ToString(this string base64String, string tracePrefix = "")
        {
            string deserializedString;
            if (!string.IsNullOrEmpty(base64String))
            {
                try
                {
                    byte[] base64EncodedBytes = Convert.FromBase64String(base64String);
                    // The bytes are read as UTF-8, so invalid sequences become replacement
                    // characters rather than errors.
                    deserializedString = Encoding.UTF8.GetString(base64EncodedBytes);
                }
                catch (Exception ex)
                {
                    TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(tracePrefix + " Exception occurred in ConvertFromBase64ToString : " + ex.ToString());
                    // Format errors end here as an empty string, not an exception, so callers must
                    // treat an empty result as failure.
                    deserializedString = string.Empty;
                }
            }
            else
            {
                TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(tracePrefix + " Base64 string is null or empty, cannot convert.");
                return string.Empty;
            }
            return deserializedString;
        }
    }
}
