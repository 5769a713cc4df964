using System;
using ObrotroTrace=Obrotro.Diagnostics.Tracing;
using Microsoft.Win32;
using static Obrotro.Diagnostics.Tracing.TraceLevel;

namespace SessionRecording.Utils
{
    /// <summary>
    /// Settings are read and written through RegistryHelper under the HKLM subkey named by
    /// HklmEpAgent.
    /// </summary>
    public sealed class RegistryConfiguration
    {
        public class EpAgent
        {
            private const string HklmEpAgent = "EpAgent";
            private const string SRGraphicsEncFpsKey = "SRGraphicsEncFps";
            private const string SRGraphicsX264BitrateKey = "SRGraphicsX264Bitrate";
            private const string SRGraphicsX264IFIKey = "SRGraphicsX264IFI";
            private const string SRGraphicsWinCapModeKey = "SRGraphicsWinCapMode";
            private const string SRGraphicsPortKey = "SRGraphicsPort";
            private const string SRGraphicsCapTimeSpanKey = "SRGraphicsCapTimeSpan";
            private const string SRGraphicsGenLocalFileKey = "SRGraphicsGenLocalFile";
            private const string EpDatatransWSMethodKey = "EpDatatransWSMethod";
            /// <summary>
            /// These accessors expose the value names so other code uses the same strings as the
            /// properties below.
            /// </summary>
            public static string SRGraphicsEncFpsKeyValueName()
            {
                return SRGraphicsEncFpsKey;
            }
            public static string SRGraphicsX264BitrateKeyValueName()
            {
                return SRGraphicsX264BitrateKey;
            }
            public static string SRGraphicsX264IFIKeyValueName()
            {
                return SRGraphicsX264IFIKey;
            }
            public static string SRGraphicsWinCapModeKeyValueName()
            {
                return SRGraphicsWinCapModeKey;
            }
            public static string SRGraphicsPortKeyValueName()
            {
                return SRGraphicsPortKey;
            }
            public static string SRGraphicsCapTimeSpanKeyValueName()
            {
                return SRGraphicsCapTimeSpanKey;
            }
            public static string SRGraphicsGenLocalFileKeyValueName()
            {
                return SRGraphicsGenLocalFileKey;
            }
            public static string EpDatatransWSMethodKeyValueName()
            {
                return EpDatatransWSMethodKey;
            }
            /// <summary>
            /// The time span from when session reconnect to a new client machine 
            /// to when we begin to encode the screen image.
            /// A client machine counts as a new client machine if different from current client machine
            /// or identical to current client machine but reconnect to it within 30 seconds
            /// (in other words, this time span should be greater than 30 seconds)
            /// So here we design this optimization strategy to mitigate encoding load peak:
            /// we use 1 encode Frames per second in first {SRGraphicsCapTimeSpan} seconds
            /// 
            /// if this registry key does not exist, or contains illegal data, 
            /// we adopt the default value
            /// </summary>

            public static int SRGraphicsEncFps
            {
                // Unboxing with (int) succeeds only for a boxed int (a DWORD value). Any other
                // type throws, is logged, and leaves the default of 1. Values outside 1..20 also
                // become 1.
                get
                {
                    int returnValue = 1;
                    try
                    {
                        object o = RegistryHelper.GetHklmValue(HklmEpAgent, SRGraphicsEncFpsKey);
                        returnValue = (null == o) ? 1 : (int)o;
                        //This is client control option and we ensure that the regedit value is in a reasonable range
                        //1 <= SRGraphicsEncFps <= 20
                        if (returnValue < 1 || returnValue > 20)
                        {
                            returnValue = 1;
                        }
                    }
                    catch (Exception e)
                    {
                        ObrotroTrace.TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new ObrotroTrace.TC(),
                            $"Exception caught:{e.Message}");
                    }
                    return returnValue;
                }
                set
                {
                    // Every setter applies the same rule as its getter, so a stored value always
                    // reads back unchanged. An out-of-range value is replaced by the default, not
                    // clamped: 25 is stored as 1.
                    int tempValue = value;
                    if (tempValue < 1 || tempValue > 20)
                    {
                        tempValue = 1;
                    }
                    RegistryHelper.SetHklmValue(HklmEpAgent, SRGraphicsEncFpsKey, tempValue);
                }
            }

            /// <summary>
            /// It defines the motion video's bitrate in kbit/s.
            /// if this registry key does not exist, or contains illegal data, 
            /// we adopt the default value
            /// </summary>

            public static int SRGraphicsX264Bitrate
            {
                // Zero or negative keeps 140, and the range check then applies. 30 or 100000 gives
                // 140, and 500 is kept. The unit is kbit/s.
                get
                {
                    int returnValue = 140;
                    try
                    {
                        object o = RegistryHelper.GetHklmValue(HklmEpAgent, SRGraphicsX264BitrateKey);
                        if (null != o)
                        {
                            if ((int)o > 0)
                            {
                                returnValue = (int)o;
                            }
                            // add lower limitation condition for server agent bitrate config
                            if (returnValue > 80000 || returnValue < 40)
                            {
                                returnValue = 140;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ObrotroTrace.TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new ObrotroTrace.TC(),
                            $"Exception caught:{e.Message}");
                    }
                    return returnValue;
                }
                set
                {
                    int tempValue = value;
                    if (tempValue > 80000 || tempValue < 40)
                    {
                        tempValue = 140;
                    }
                    RegistryHelper.SetHklmValue(HklmEpAgent, SRGraphicsX264BitrateKey, tempValue);
                }
            }

            /// <summary>
            /// In x264, the vast majority of frames are not encoded as keyframes, but rather as "delta frames", 
            /// which only store thr difference between this frame and the previous one. 
            /// Keyframes are placed at an interval determined by the user to allow seeking (10 seconds by default); 
            /// this setting determines how frequently the keyframe should be.
            /// if this registry key does not exist, or contains illegal data, 
            /// we adopt the default value
            /// </summary>
            public static int SRGraphicsX264IFI
            {
                // Accepts 60..3600 inclusive. Anything else, including zero or negative, gives
                // 600. For example, 30 becomes 600.
                get
                {
                    int returnValue = 600;
                    try
                    {
                        object o = RegistryHelper.GetHklmValue(HklmEpAgent, SRGraphicsX264IFIKey);
                        if (null != o)
                        {
                            if ((int)o > 0)
                            {
                                returnValue = (int)o;
                            }
                            if (returnValue < 60 || returnValue > 3600)
                            {
                                returnValue = 600;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ObrotroTrace.TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new ObrotroTrace.TC(),
                            $"Exception caught:{e.Message}");
                    }
                    //This is client control option and we ensure that the regedit value is in a reasonable range
                    //60 <= SRGraphicsX264IFI <= 3600
                    return returnValue;
                }
                set
                {
                    int tempValue = value;
                    if (tempValue < 60 || tempValue > 3600)
                    {
                        tempValue = 600;
                    }
                    RegistryHelper.SetHklmValue(HklmEpAgent, SRGraphicsX264IFIKey, tempValue);
                }
            }

            /// <summary>
            /// It defines the win cap mode.
            /// 0 = Primary Monitor
            /// 1 = the application window
            /// 2 = Monitor 1 (the first monitor)
            /// 3 = Monitor 2 (the second monitor)
            /// if this registry key does not exist, or contains illegal data, 
            /// we adopt the default value
            /// </summary>
            public static int SRGraphicsWinCapMode
            {
                // Only 1, 2 and 3 are kept, and everything else, including negatives, becomes 0.
                // The check is outside try, so a failed read also ends at 0.
                get
                {
                    int returnValue = 0;
                    try
                    {
                        object o = RegistryHelper.GetHklmValue(HklmEpAgent, SRGraphicsWinCapModeKey);
                        returnValue = (null == o) ? 0 : (int)o;
                    }
                    catch (Exception e)
                    {
                        ObrotroTrace.TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new ObrotroTrace.TC(),
                            $"Exception caught:{e.Message}");
                    }
                    //0 <= SRGraphicsWinCapMode <= 3
                    if (returnValue != 1 && returnValue != 2 && returnValue != 3)
                    {
                        returnValue = 0;
                    }
                    return returnValue;
                }
                set
                {
                    int tempValue = value;
                    if (tempValue != 1 && tempValue != 2 && tempValue != 3)
                    {
                        tempValue = 0;
                    }
                    RegistryHelper.SetHklmValue(HklmEpAgent, SRGraphicsWinCapModeKey, tempValue);
                }
            }

            /// <summary>
            /// It defines the monitor port.
            /// 
            /// if this registry key does not exist, or contains illegal data, 
            /// we adopt the default value
            /// </summary>
            public static int SRGraphicsPort
            {
                // Values in 1..65535 are used as stored. A value outside that range is replaced
                // with a fixed port.
                get
                {
                    int returnValue = 9833;
                    try
                    {
                        object o = RegistryHelper.GetHklmValue(HklmEpAgent, SRGraphicsPortKey);
                        if (null != o)
                        {
                            if ((int)o > 0 && (int)o < 65536)
                            {
                                returnValue = (int)o;
                            }
                            else
                            {
                                returnValue = 9833;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        ObrotroTrace.TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new ObrotroTrace.TC(),
                            $"Exception caught:{e.Message}");
                    }
                    return returnValue;
                }
                set
                {
                    int tempValue = value;
                    if (tempValue <= 0 || tempValue >= 65536)
                    {
                        tempValue = 9833;
                    }
                    RegistryHelper.SetHklmValue(HklmEpAgent, SRGraphicsPortKey, tempValue);
                }
            }

            /// <summary>
            /// This is a control flag that is read in graphics agent to determine whether it still 
            /// needs to obey the "first {SRGraphicsCapTimeSpan} second 1fps" strategy by checking the value of this flag
            /// 
            /// if this registry key does not exist, or contains illegal data, 
            /// we adopt the default value
            /// </summary>
            public static int SRGraphicsCapTimeSpan
            {
                // -1 marks "not set". Any negative value becomes -1, while 0 and positive values
                // are kept with no upper bound.
                get
                {
                    int returnValue = -1;
                    try
                    {
                        object o = RegistryHelper.GetHklmValue(HklmEpAgent, SRGraphicsCapTimeSpanKey);
                        returnValue = (null == o) ? -1 : (int)o;
                    }
                    catch (Exception e)
                    {
                        ObrotroTrace.TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new ObrotroTrace.TC(),
                            $"Exception caught:{e.Message}");
                    }
                    if (returnValue < 0)
                    {
                        returnValue = -1;
                    }
                    return returnValue;
                }
                set
                {
                    int tempValue = value;
                    if (tempValue < 0)
                    {
                        tempValue = -1;
                    }
                    RegistryHelper.SetHklmValue(HklmEpAgent, SRGraphicsCapTimeSpanKey, tempValue);
                }
            }

            /// <summary>
            /// This control switch is used to indicate whether rec locally is needed
            /// 
            /// If it is set to 0, we disable the agent to generate a rec file locally
            /// 
            /// if this registry key does not exist, or contains illegal data, 
            /// we adopt the default value
            /// </summary>
            public static int SRGraphicsGenLocalFile
            {
                // Only exactly 1 enables local file output. Any other value, or a missing one,
                // gives 0.
                get
                {
                    int returnValue = 0;
                    try
                    {
                        object o = RegistryHelper.GetHklmValue(HklmEpAgent, SRGraphicsGenLocalFileKey);
                        returnValue = (null == o) ? 0 : (int)o;
                    }
                    catch (Exception e)
                    {
                        ObrotroTrace.TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new ObrotroTrace.TC(),
                            $"Exception caught:{e.Message}");
                    }

                    if (returnValue != 1)
                    {
                        returnValue = 0;
                    }
                    return returnValue;
                }
                set
                {
                    int tempValue = value;
                    if (tempValue != 1)
                    {
                        tempValue = 0;
                    }
                    RegistryHelper.SetHklmValue(HklmEpAgent, SRGraphicsGenLocalFileKey, tempValue);
                }
            }

            /// <summary>
            /// This control switch is used to indicate which method is used for transfer data
            /// If it is set to 0, we enable servie agent transfer data and guarantee frame order (now default 0 to workaround VDH support on-demand data transfer)
            /// If it is not 0, default is 1, we enable DLP transfer data.
            /// </summary>
            public static int EpDatatransWSMethod
            {
                // A missing value reads as 0, and any value other than 1 also becomes 0.
                get
                {
                    int returnValue = 1;
                    try
                    {
                        object o = RegistryHelper.GetHklmValue(HklmEpAgent, EpDatatransWSMethodKey);
                        returnValue = (null == o) ? 0 : (int)o;
                    }
                    catch (Exception e)
                    {
                        ObrotroTrace.TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new ObrotroTrace.TC(),
                            $"Exception caught:{e.Message}");
                    }

                    if (returnValue != 1)
                    {
                        returnValue = 0;
                    }

                    return returnValue;
                }
                set
                {
                    int tempValue = value;
                    if (tempValue != 1)
                    {
                        tempValue = 0;
                    }
                    RegistryHelper.SetHklmValue(HklmEpAgent, EpDatatransWSMethodKey, tempValue);
                }
            }

            /// <summary>
            /// This control HKEY is used to indicate dormant time 2 hours by default
            /// </summary>
            public static int SRGraphicsDormantTimeInHours
            {
                // The value name is written inline here and has no accessor above. Only 1 or 2 is
                // kept. For example, 0 or 3 becomes 2.
                get
                {
                    int returnValue = 2;
                    try
                    {
                        object o = RegistryHelper.GetHklmValue(HklmEpAgent, "SRGraphicsDormantTimeInHours");
                        returnValue = (null == o) ? 2 : (int)o;
                    }
                    catch (Exception e)
                    {
                        ObrotroTrace.TraceModuleEx<SREndPointTraceModuleInstaller>.TraceInformation(new ObrotroTrace.TC(),
                            $"Exception caught:{e.Message}");
                    }

                    if (returnValue <= 0 || returnValue > 2)
                    {
                        returnValue = 2;
                    }

                    return returnValue;
                }
                set
                {
                    int tempValue = value;
                    if (tempValue <= 0 || tempValue > 2)
                    {
                        tempValue = 2;
                    }
                    RegistryHelper.SetHklmValue(HklmEpAgent, "SRGraphicsDormantTimeInHours", tempValue);
                }
            }
        }
    }
}
