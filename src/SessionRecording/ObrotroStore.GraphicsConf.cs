/*
 * Declares the data shapes for session recording settings: a capture target, graphics settings, an
 * analytics payload, two enums and a transfer result. Most nullable or string members of the
 * capture target and graphics settings have a ShouldSerialize method, which Json.NET finds by
 * naming convention and calls to drop that member from the output when the method returns false.
 * Members without such a method are always written. The types only hold data and share no state.
 */
using System;
using Newtonsoft.Json;
using System.IO.Compression;
using Microsoft.Win32;
using System.Dynamic;
using System.Timers;
using Obrotro.Diagnostics.Tracing;
using System.Text.Json;

namespace SessionRecording
{
    public partial class ObrotroStore
    {
        internal partial class SrCaptureTarget
        {
            public int? captureScreenSeq { get; set; }
            public string captureProcessName { get; set; }
            public string captureWindowClassName { get; set; }
            public string captureWindowTitle { get; set; }
            public int? captureWindowGroupId { get; set; }

            /// <summary>
            /// Json.NET matches these methods by the exact name ShouldSerialize plus the property
            /// name, case included, so if a property is renamed but its method is not, that
            /// property is always written.
            /// </summary>
            public bool ShouldSerializecaptureScreenSeq()
            {
                return captureScreenSeq.HasValue;
            }
        
            public bool ShouldSerializecaptureProcessName()
            {
                return captureProcessName != null;
            }
            
            public bool ShouldSerializecaptureWindowClassName()
            {
                return captureWindowClassName != null;
            }
        
            public bool ShouldSerializecaptureWindowTitle()
            {
                return captureWindowTitle != null;
            }
            
            public bool ShouldSerializecaptureWindowGroupId()
            {
                return captureWindowGroupId.HasValue;
            }
        }

        [Serializable]
        internal class SrGraphicsConf
        {
            /// <summary>
            /// These three ints and SRGraphicsCapTimeSpan are non-nullable and have no
            /// ShouldSerialize method, so they are always written, as 0 when never set.
            /// </summary>
            public int SRGraphicsX264IFI { get; set; }
            public int SRGraphicsX264Bitrate { get; set; }
            public int SRGraphicsEncFps { get; set; } 
            public int? SRGraphicsZoomFactor { get; set; }
            public string SRGraphicsMaskTargetList { get; set; }
            public string SRGraphicsMaskRectList { get; set; }
            public string SRGraphicsMaskColor { get; set; }
            public SrCaptureTarget[] captureObjs { get; set; }
            public int SRGraphicsCapTimeSpan { get; set; } 
            public int? SRGraphicsWinCapMode { get; set; }
            public string uuid { get; set; }
            public int? SRGraphicsGenLocalFile { get; set; }
            public int? SRGraphicsPort { get; set; }
            /// <summary>
            /// The strings from here down have no ShouldSerialize method, so under Json.NET's
            /// default settings a null one is still written, as null.
            /// </summary>
            public string UserName { get; set; }
            public string UserDomain { get; set; }
            public string GroupInfos { get; set; }
            public string Application { get; set; }
            public string Client_name { get; set; }
            public string client_addr_family { get; set; }
            public string client_address { get; set; }
            public string os_version { get; set; }
            public int? SessionID { get; set; }
            public int? recordingType { get; set; }
            

            public bool ShouldSerializeSRGraphicsZoomFactor()
            {
                return SRGraphicsZoomFactor.HasValue;
            }
        
            public bool ShouldSerializeSRGraphicsMaskTargetList()
            {
                return SRGraphicsMaskTargetList != null;
            }
        
            public bool ShouldSerializeSRGraphicsMaskRectList()
            {
                return SRGraphicsMaskRectList != null;
            }
        
            public bool ShouldSerializeSRGraphicsMaskColor()
            {
                return SRGraphicsMaskColor != null;
            }
        
            public bool ShouldSerializecaptureObjs()
            {
                return captureObjs != null;
            }
            
            /// <summary>
            /// Null and 0 are both left out, so the output cannot tell them apart; for example 2 is
            /// written and 0 is omitted.
            /// </summary>
            public bool ShouldSerializeSRGraphicsWinCapMode()
            {
                return SRGraphicsWinCapMode.HasValue && SRGraphicsWinCapMode != 0;
            }
        
            public bool ShouldSerializeSRGraphicsGenLocalFile()
            {
                return SRGraphicsGenLocalFile.HasValue && SRGraphicsGenLocalFile != 0;
            }
        
            /// <summary>
            /// 8080 returns true and is written, while 9833 or null returns false and the property
            /// is left out.
            /// </summary>
            public bool ShouldSerializeSRGraphicsPort()
            {
                return SRGraphicsPort.HasValue && SRGraphicsPort != 9833;
            }
         
            public bool ShouldSerializeSessionID()
            {
                return SessionID.HasValue;
            }
        }

        [Serializable]
        internal class SrAnalyticsConf
        {
            /// <summary>
            /// This class has no ShouldSerialize methods, so every member is written even when
            /// null. EventLabel is a public field, which Json.NET also serializes, so it appears
            /// with its initial value unless reassigned.
            /// </summary>
            public int? EventValue { get; set; }
            public String AppName { get; set; }
            public String EntireScreen { get; set; }
            public String FileID { get; set; }
            public String Duration { get; set; }
            public String FileSize { get; set; }
            public String EventLabel = "recordingStatus";
        }

        /// <summary>
        /// The values are set explicitly, so stored or sent numbers stay the same if members are
        /// reordered.
        /// </summary>
        enum eventType{
            None =0,
            SessionStart = 1,
            SessionEnd = 2,
        }
    }

    /// <summary>
    /// How DataTransfer sends: its int TransferMethod holds one of these values.
    /// </summary>
    public enum TransferMethod
    {
        /// <summary>
        /// The TransferMethod property holds an int, so any value other than 0 or 1 matches no
        /// member.
        /// </summary>
        Http = 0,
        WebSocket = 1
    }

    public class DataTransferResult
    {
        public int ResultCode { get; set; }
        public int TransferredMsgNum { get; set; }
    }
}
