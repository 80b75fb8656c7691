/*
 * Saves a dental scene and its jaw to a binary scene file and loads it back, together with
 * environment metadata, an optional screenshot blob and compatibility data for construction
 * parameters. The constructor takes a snapshot of the environment and the jaw. Serialize(Stream)
 * clamps the file format version, lets an optional stream adapter wrap the stream, and writes
 * through a formatter built by CreateAndSetupBinaryFormatter; on memory errors it frees caches and
 * retries once. Serialize(string) writes to a temporary file and then moves it into place.
 * Deserialize(Stream) reads with the same factory, then refreshes implant configs, converts a
 * deprecated parameter and remaps unknown parameter ids by their saved names. The nested selector,
 * binder and surrogates drop types by name or attribute, and a surrogate builds Scene on the WPF
 * dispatcher when loading runs off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Forms;
using DentalConfig;
using DentalConfig.Utils;
using DentalConfigControl;
using DentalData;
using DentalData.ExceptionHandling;
using DentalData.Extensions;
using DentalData.ImplantPlanning;
using DentalBaseDotNet;
using ExoNetBinarySerialization;
using ExoNetBinarySerialization.Extensions;
using Application = System.Windows.Application;

namespace DentalHelperLib
{
    [Serializable]
    public partial class SceneFile
    {
        //v1
        public String _Customer = "";
        public String _BuildInfo = ""; // the build info not nessecaryly the same version our the currect dentalproject version
        public String _OSVersion = "";
        /// <summary>
        /// This field and the next three hold Base64 text of the UTF-16 (UnicodeEncoding) bytes of
        /// the environment value, as written by the constructor. To read one back, use
        /// Convert.FromBase64String and then UnicodeEncoding.GetString, which is how the
        /// CommandLine property decodes _CommandLine.
        /// </summary>
        public String _UN = ""; // user name
        public String _MN = ""; // machine name
        public String _DN = ""; // domain name
        public String _SD = ""; // system directory
        /// <summary>
        /// This initializer and the next two run only when an object is constructed for saving.
        /// BinaryFormatter does not run initializers or constructors on load, so after Deserialize
        /// these fields describe the build that wrote the file, not the running one.
        /// </summary>
        public String _EngineBuildString = ErrorReporting.GetMetaData("EngineBuildString");
        public String _BuildSystemString = BuildInfo.BuildSystemString; //(e.g. Debug(SleepInLoad), Debug, Release)
        public int _BuildNumberDay = BuildInfo.BuildNumberDay;
        public String _RuntimeVersion = ""; //Version of .Net runtime version of scene -> Platform -> Version of .net runtime
        /// <summary>
        /// The value is set by the constructor as Base64 of UTF-16 bytes. Read it through the
        /// CommandLine property, which decodes it and falls back to the raw text.
        /// </summary>
        public String _CommandLine = ""; // Full command line of current process
        /// <summary>
        /// Takes the snapshot that Serialize writes. It collects garbage, flushes pending base
        /// errors, records culture, environment, customer and library settings, and tags the scene
        /// with the product name. It creates a security token when any jaw part references a
        /// qualifying mesh file, and it records the names of negative construction parameter keys
        /// so that a later build can remap them. jaw may be null; in that case the token and the
        /// map stay null.
        /// </summary>
        public SceneFile(DentalData.Scene scene, DentalData.Jaw jaw, string ProductName)
        {
            Viewer.GarbageCollector();

            // The return value is discarded here. Deserialize, by contrast, keeps the result of
            // this call in AfterLoadingDoHandleNewDentalBaseErrorsThatHappenedMeanwhile.
            DentalData.Config.DoHandleNewDentalBaseErrorsThatHappenedMeanwhile();
            _scene = scene;
            _jaw = jaw;
            _ProductName = ProductName;
            //Record the time and date
            _SaveDate = System.DateTime.Now;
            // The three culture names are kept for diagnostics and appear in ToString.
            _CultureInfoString = System.Globalization.CultureInfo.CurrentCulture.ToString();
            _CultureInfoUIString = System.Globalization.CultureInfo.CurrentUICulture.ToString();
            _CultureInfoSystemString = System.Globalization.CultureInfo.InstalledUICulture.ToString();
            _Customer =   Viewer.Customer;
            _BuildInfo = Viewer.BuildInfo;
            _OSVersion = System.Environment.OSVersion.ToString();
            _UN = Convert.ToBase64String(new System.Text.UnicodeEncoding().GetBytes(System.Environment.UserName));
            _MN = Convert.ToBase64String(new System.Text.UnicodeEncoding().GetBytes(System.Environment.MachineName));
            _DN = Convert.ToBase64String(new System.Text.UnicodeEncoding().GetBytes(System.Environment.UserDomainName));
            _SD = Convert.ToBase64String(new System.Text.UnicodeEncoding().GetBytes(System.Environment.SystemDirectory));
            _DID = Viewer.DiD;
            _CID = Viewer.CustomerID;
            _CIDBranding = Viewer.CustomerIDForBrandingPurposes;
            _PPU = Viewer.CustomerPPU;
            // An empty string means the standard folder is in use; a non-empty value is the custom
            // directory from the settings. LibDir on the next line follows the same rule.
            this.ImplantLibDir = DentalData.Config.ApplicationSettings.ImplantLibDirIsStandardFolder ? "" : DentalData.Config.ApplicationSettings.ImplantLibDir;
            this.LibDir = DentalData.Config.ApplicationSettings.LibDirIsStandardFolder ? "" : DentalData.Config.ApplicationSettings.LibDir;
            _TruSmileWasEnabledOnWrite = RenderEffectProvider.TruSmileEnabled;
            _RuntimeVersion = System.Environment.Version.ToString();
            _CommandLine = Convert.ToBase64String(new System.Text.UnicodeEncoding().GetBytes(DentalData.Config.CommandLine));

            // This is a snapshot of the reporting data. Serialize and
            // CheckOrRecoverProjectFileOriginallyLoaded append further entries to
            // _SessionEventLog, so the saved file carries its own save and load events.
            _StatisticEvents = ErrorReporting.GetStatisticEvents();
            _SessionEventLog = ErrorReporting.SessionEventLog;
            scene.SerializationProductInfo = ProductName;
            if (jaw != null)
            {
                // A part is considered only if its FileName, once trimmed, is non-empty. The
                // extension test is case-insensitive because the name is lowercased first.
                foreach (var item in jaw.AllParts)
                {
                    string FileName = item.FileName;
                    if (FileName != null)
                    {
                        FileName = FileName.Trim();
                        if (FileName != "")
                        {
                            // Any part with a .drmsdfa or .csdfa file qualifies. A .sdfa file
                            // qualifies only when the part type is not an implant decorator, or is
                            // one of the five listed cone or connector types. For example,
                            // "Cone.SDFA " on an ImplantCone part matches, while a .sdfa file on
                            // any other implant decorator type does not.
                            if ((FileName.ToLowerInvariant().EndsWith(".drmsdfa")) || 
                                (FileName.ToLowerInvariant().EndsWith(".csdfa")) || 
                                ((FileName.ToLowerInvariant().EndsWith(".sdfa")) && ((!ToothPartTypeCollection.ImplantDecorators.Contains(item.PartType) || item.PartType == ToothPartType.ImplantCone || item.PartType == ToothPartType.ImplantConeAPSeat || item.PartType == ToothPartType.ImplantConnector || item.PartType == ToothPartType.AttachmentConnector_Root || item.PartType == ToothPartType.ImplantConnectorAPSeat))))
                            {
                                // The handler lets InvokeOnSceneFileSecurityTokenChanged mark the
                                // token as initialized. Each qualifying part repeats this
                                // subscription and the token assignment.
                                OnSceneFileSecurityTokenChanged += new OnSceneFileSecurityTokenChangedEventHandler(SceneFile_OnSceneFileSecurityTokenChanged);
                                _SceneFileSecurityToken1 = new SceneFileSecurityToken1(this, jaw);
                            }
                        }
                    }
                }

                // Negative keys are construction parameters that have no fixed enum value. Their
                // string names are saved so that Deserialize can map them to the ids a newer build
                // uses. For example, key -5 is stored as map[-5] = ConvertToString(key).
                foreach (var tooth in jaw.Teeth)
                {
                    foreach (var key in tooth.ConstructionParameters.Keys)
                    {
       
                        if ((int)key < 0)
                        {
                            // The map is created lazily, so it stays null when the jaw has no
                            // negative keys. Deserialize checks for both null and an empty map
                            // before doing any remapping.
                            if (UnknownConstructionParamTypeToNameMap == null)
                                UnknownConstructionParamTypeToNameMap = new  Dictionary<int, string>();
                            UnknownConstructionParamTypeToNameMap[(int)key] = ProjectFileXML.Parameter.ConvertToString(key);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The event field is excluded from the file. Constructors do not run on load, so after
        /// Deserialize the event has no subscribers until someone adds one.
        /// </summary>
        [field: NonSerialized]
        public event OnSceneFileSecurityTokenChangedEventHandler OnSceneFileSecurityTokenChanged;
        public delegate void OnSceneFileSecurityTokenChangedEventHandler(DentalData.Jaw jaw);
        /// <summary>
        /// Marks the token as initialized. If the constructor found no qualifying part file and so
        /// created no token, this does nothing.
        /// </summary>
        void SceneFile_OnSceneFileSecurityTokenChanged(Jaw jaw)
        {
            if (_SceneFileSecurityToken1 != null)
                _SceneFileSecurityToken1.isInit = true;
        }
        /// <summary>
        /// Raises the event with the saved jaw. Nothing happens when there are no subscribers,
        /// including after a load.
        /// </summary>
        public void InvokeOnSceneFileSecurityTokenChanged()
        {
            if (OnSceneFileSecurityTokenChanged != null)
                OnSceneFileSecurityTokenChanged.Invoke(_jaw);
        }

        /// <summary>
        /// SecurityToken
        /// </summary>
        [Serializable]
        public class SceneFileSecurityToken1
        {
            /// <summary>
            /// Only the jaw is kept. isInit starts false and is set to true by
            /// SceneFile_OnSceneFileSecurityTokenChanged.
            /// </summary>
            public SceneFileSecurityToken1(SceneFile sc, DentalData.Jaw jaw)
            {
                this.jaw = jaw;
            }

            public Jaw jaw;
            public bool isInit;
        }


        /// <summary>
        /// Old SceneFileSurrogateSelector
        /// </summary>
        public class SceneFileSerializeDelegates : ISerializationSurrogate
        {
            public SceneFileSerializeDelegates()
            {
            }

            /// <summary>
            /// Adds no member values to the SerializationInfo.
            /// </summary>
            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
            {
            }

            /// <summary>
            /// Returns null for every object.
            /// </summary>
            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                return null;
            }

        }

        public class DeserializeSceneAsyncSurrogate : ISerializationSurrogate
            // The surrogate is invoked if an object of the type Scene is to be *deserialized*, guaranteeing that a heap memory object of the
            // Scene class is created but not yet deserialized into.  Afterwards it is deserialized in-place with deserialization hook methods.
            // This event surrogate must only be used for deserializing the scene!
            // [It must not be used for serializing the scene!]
            // This surrogate makes sure that the creation of the heap memory object for the scene and its initial constructor invocation
            // is executed within the current Dispatcher. 
            // With this environment, it is able to execute creation of interop objects to the GPU, i.e. GLControl's and textures, as soon
            // as this is available, and it can processed HWND memory loaded into interop wrapper objects later on.
            // At the end of this procedure, the in-place deserialization is executed within the Dispatcher thread.
            // If the deserialization is executed in this Dispatcher thread, it does not have any effect to this surrogate.
        {
            [NonSerialized]
            private StreamingContext context;

            /// <summary>
            /// The context is stored at construction. SetObjectData, however, uses the context that
            /// the formatter passes in for each object.
            /// </summary>
            public DeserializeSceneAsyncSurrogate(StreamingContext context)
                // Context for deserialization; must be the same context that is used during deserialization of the upper object graph;
                // otherwise, the deserialization surrogate selector would not be consistent to deserialization of the upper  object graph and vice versa.
            {
                this.context = context;
            }

            // ISerializationSurrogate methods
            public void GetObjectData(Object obj, SerializationInfo info, StreamingContext context)
            {
                throw new InvalidOperationException("The DeserializeSceneAsyncSurrogate must only be used for deserialization.");
            }

            /// <summary>
            /// Builds the Scene in one of two ways. Without a WPF application, or when already on
            /// the dispatcher thread, it calls the deserialization constructor directly. Otherwise
            /// it runs three steps in a fixed order: create the Scene on the dispatcher, load
            /// viewer data on the current thread, then load scene data on the dispatcher. The
            /// non-null object returned here is the instance the formatter uses in place of the one
            /// it allocated.
            /// </summary>
            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                // Marks the info as describing Scene before the Scene constructors read it.
                info.SetType(typeof(Scene));

                // The null checks cover hosts that have no WPF Application, such as tools and
                // tests. There, construction runs inline on the calling thread.
                if (Application.Current == null || Application.Current.Dispatcher == null || Application.Current.Dispatcher.CheckAccess())
                {
                    return new Scene(info, context);
                }

                // The following new Scene creation is done within the Dispatcher thread.
                // Assuming that its deserialization is processed in the current file access thread, without generating new Dispatcher-contexted tasks.
                // At the end of the following snippet, the new Dipatcher-bound object is returned to the handling thread.
                var myScene = Application.Current.Dispatcher
                            .Invoke(() =>
                                {
                                    return new Scene(info, context, true);
                                });
                // If the dispatcher step yields no object, returning null skips both data-loading
                // steps.
                if (myScene == null)
                    return null;

                // This step runs on the calling file-access thread, after creation and before the
                // dispatcher pass below. Scene data is therefore loaded only after viewer data.
                myScene.ViewerDeserializeCreateAndSetDataNow(info, context);

                // The following function deserializes all data from the serialization info into the scene; this deserialization step is
                // also executed in the interface's (Application.Current) Dispatcher thread.
                Application.Current.Dispatcher.Invoke(
                        new Action(
                            () =>
                            {
                                myScene.SceneDeserializeCreateAndSetDataNow(info, context);
                            }));

                return myScene;
            }
        };

        /// <summary>
        /// Chooses a surrogate for each type in a fixed order. First comes the async Scene
        /// surrogate when AsyncDeserialiation is set. Next come types marked
        /// IgnoreTypeInSerialization. Then the base lookup runs, which covers surrogates added with
        /// AddSurrogate and the chained ExoNet selector. Finally a name-based filter substitutes
        /// this object as the surrogate for matching types. As surrogate, it rewrites ToothPart
        /// types when writing and returns null from SetObjectData.
        /// </summary>
        public class SceneFileSurrogateSelector : SurrogateSelector, ISerializationSurrogate
        {

            [NonSerialized]
            public bool? ForWriting = null;
            private SceneFileSerializeDelegates sd = new SceneFileSerializeDelegates();
            [NonSerialized]
            public bool AsyncDeserialiation;

            public SceneFileSurrogateSelector(bool forWriting)
                : base()
            {
                ForWriting = forWriting;
            }

            public override void ChainSelector(ISurrogateSelector selector)
            {
                base.ChainSelector(selector);
            }

            public override ISurrogateSelector GetNextSelector()
            {
                return base.GetNextSelector();
            }

            /// <summary>
            /// Evaluated once per type. "/mapAssemblyName" anywhere in the process command line
            /// turns on the trace output in this class.
            /// </summary>
            private static bool ShowSerializationInfo = Environment.CommandLine.Contains("/mapAssemblyName");

            public override ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
            {
                string name = type.FullName;

                // A new surrogate is created on every call, using the formatter's context for that
                // call.
                if (type == typeof(Scene) && AsyncDeserialiation)
                {
                    selector = this;
                    return new DeserializeSceneAsyncSurrogate(context);
                }

                // IsSubclassOf is strict, so ToothPart itself counts as false here; only derived
                // part types are true.
                bool toothPartDescendant = type.IsSubclassOf(typeof(ToothPart));

                // The attribute is also found on base classes. When writing, ToothPart subclasses
                // get this object as their surrogate so that GetObjectData can rewrite their type.
                // All other ignored types get no surrogate, and for them the base lookup and the
                // name filter below are skipped.
                if (type.IsDefined(typeof(IgnoreTypeInSerialization), inherit: true))
                {
                    if (ShowSerializationInfo)
                        Trace.WriteLine("GetSurrogateDiscardingIgnoreTypeInSerialization:" + name);
                    if ((ForWriting == true) && toothPartDescendant)
                    {
                        selector = this;
                        return this;
                    }
                    else
                    {
                        selector = null;
                        return null;
                    }
                }

                if (ShowSerializationInfo)
                    Trace.WriteLine("GetSurrogate:" + name);

                ISurrogateSelector myselector;
                // The base SurrogateSelector checks its own table first, which includes the Scene
                // surrogate registered by CreateAndSetupBinaryFormatter, and then the chained
                // selector.
                ISerializationSurrogate result = base.GetSurrogate(type, context, out myselector);
                selector = myselector;

                // The name filter runs on full type names and never applies to ToothPart
                // descendants. For example, "DentalHelperLib.SceneFile+TruSmileState" is kept
                // because it contains SceneFile. Any other DentalHelperLib type is discarded,
                // unless its name also contains one of the four exempt words checked below.
                if (!toothPartDescendant)
                {
                    // rectuictivly defined list of forbedden words in type string, to prevent to much classes from
                    // beeing discarded is a unpredictable way (that could lead to redundant loads and other serious problems!).
                    // containing the name "Dispatcher" that kills a bunch of sub types that somehow acces visual stuff on
                    // deserialization
                    if (name.Contains("DiscardType") ||
                        name.Contains("Dispatcher") ||
                        name.Contains("ToothObject") ||
                        name.Contains("PreparationMarginDetector") ||
                        name.Contains("BackgroundWorker") ||
                        name.Contains("DentalProcessor") ||
                        name.Contains("DentalScanner") ||
                        (name.Contains("DentalHelperLib") && !(name.Contains("SceneFile"))))
                    {
                        // Exempt words override the forbidden list. A type named with both
                        // Dispatcher and BarPart, for example, keeps whatever the base lookup
                        // returned.
                        if (!(name.Contains("EditInterface") ||
                              name.Contains("ConnectorPart") ||
                              name.Contains("BarPart") ||
                              name.Contains("AdaptToGingiva")) )
                        {
                            if (ShowSerializationInfo)
                                Trace.WriteLine("Discarding by GetSurrogate:" + name);

                            // Returning this object as the surrogate means GetObjectData adds no
                            // member values when writing, and SetObjectData returns null when
                            // reading. The selector out value is cleared for these types.
                            selector = null;
                            return this;
                        }
                    }
                }

                return result;
            }

            public void GetObjectData(Object obj, SerializationInfo info, StreamingContext context)
            {
                // Only the recorded type changes, to ToothPart. No member values are added, so the
                // stored object carries none of the subclass's fields.
                if ((ForWriting == true) && (obj != null) && (obj is ToothPart))
                {
                    if (ShowSerializationInfo)
                        Trace.WriteLine("Discarding GetObjectData by switching to ToothPart for obj but not actually DiscardType to allow deserialization of arrays of ToothParts correctly " + obj.ToString());
                    info.SetType(typeof(ToothPart));
                }
            }

            /// <summary>
            /// Returns null for every discarded object on read.
            /// </summary>
            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                return null;
            }
        }

        /// <summary>
        /// Maps serialized type names during binding. When Deserialization is true, globalization
        /// formatting types, a context-menu event and delegate holders are redirected to
        /// DiscardType; otherwise they get null. ProcessorControl assemblies, non-SceneFile
        /// DentalHelperLib types and processor types from DentalProcessor assemblies always get
        /// null. Every other name is passed to the viewer binder.
        /// </summary>
        public class SceneFileBinder : SerializationBinder
        {
            private static bool ShowSerializationInfo = Environment.CommandLine.Contains("/mapAssemblyName");

            /// <summary>
            /// The viewer binder is fetched once per binder instance, when the instance is
            /// constructed.
            /// </summary>
            private SerializationBinder ViewerBinder = Viewer.GetSerializationBinder();
            /// <summary>
            /// Defaults to false, and in that state the redirected names return null instead of
            /// DiscardType.
            /// </summary>
            public bool Deserialization = false;

            public override Type BindToType(string assemblyName, string typeName)
            {
                if (ShowSerializationInfo)
                    Trace.WriteLine("BindToType: Assembly=" + assemblyName + " Type=" + typeName);

                // Example: "System.Globalization.GregorianCalendar" contains "Calendar", so while
                // loading it binds to DiscardType.
                if (typeName.StartsWith("System.Globalization"))
                {
                    if (typeName.Contains("Calendar") ||
                        typeName.Contains("System.Globalization.CultureInfo") ||
                        typeName.Contains("System.Globalization.TextInfo") ||
                        typeName.Contains("System.Globalization.NumberFormatInfo") ||
                        typeName.Contains("System.Globalization.TimeFormatInfo") ||
                        typeName.Contains("System.Globalization.DateTimeFormatInfo")
                        )
                    {
                        if (Deserialization)
                            return typeof(DiscardType);
                        else
                            return null;
                    }
                }

                if (typeName == "DentalBaseDotNet.GetContextMenuStripContentEvent")
                {
                    if (Deserialization)
                        return typeof(DiscardType);
                    else
                        return null;
                }

                // Delegate holders are how BinaryFormatter stores event subscriptions. Discarding
                // them on load drops any saved handlers.
                if (typeName == "System.DelegateSerializationHolder")
                {
                    if (Deserialization) // Includes TrackingChangesEventHandler
                        return typeof(DiscardType);
                    else
                        return null;
                }

                // Example: assembly "DentalHelperLib" with type "DentalHelperLib.SceneFile"
                // continues to the checks below, while any other type from that assembly returns
                // null here.
                if (assemblyName.Contains("ProcessorControl") ||
                    (assemblyName.Contains("DentalHelperLib") &&
                     !(typeName.Contains("SceneFile"))))
                {
                    if (ShowSerializationInfo)
                        Trace.WriteLine("Discarding BindToType: Assembly=" + assemblyName + " Type=" + typeName);

                    return null;
                }

                // Only DentalProcessor assemblies are checked. "X.MarginProcessor" matches because
                // it ends with Processor, while "X.ProcessorSettings" does not match and falls
                // through to the viewer binder. The "Processor," and "Processor " forms catch the
                // name when it appears inside a longer type string.
                if (assemblyName.StartsWith("DentalProcessor"))
                {
                    if (typeName.EndsWith("Processor") ||
                        typeName.Contains("Processor,") ||
                        typeName.Contains("Processor "))
                    {
                        return null;
                    }
                }

                // When the viewer binder cannot resolve a name, the method returns null and only a
                // trace line is written.
                var result = ViewerBinder.BindToType(assemblyName, typeName);
                if (result == null)
                {
                    if (ShowSerializationInfo)
                        Trace.WriteLine("Warning: Deserialization could not find BindToType: Assembly=" + assemblyName + " Type=" + typeName);

                    return null;
                }

                return result;
            }
        }
        /// <summary>
        /// Stores both render modes as plain integers, so the file records their numeric values
        /// rather than the enum types.
        /// </summary>
        [Serializable]
        public class TruSmileState
        {
            public TruSmileState(RenderEffectDrawMode ts, SmileDesignDrawMode sd)
            {
                truSmileMode = (int)ts;
                smileDesignMode = (int)sd;
            }
            public int truSmileMode;
            public int smileDesignMode;
        }

        #region Members
        /// <summary>
        /// Stays null unless the constructor found a qualifying part file.
        /// </summary>
        private SceneFileSecurityToken1 _SceneFileSecurityToken1;
        public String _CultureInfoString;
        public String _CultureInfoUIString;
        public String _CultureInfoSystemString;
        public String CurrentlyOpenedWizardProcessorType = "";
        /// <summary>
        /// Each entry pairs a description of an open processor with the teeth it works on; the list
        /// is empty by default.
        /// </summary>
        public List<KeyValuePair<string, List<Tooth>>> CurrentlyOpenedControlHostDialogProcessorType = new List<KeyValuePair<string, List<Tooth>>>(); //Flexible structure to save the open processor or structure of processors or an explicit description of the opened processor
        public DateTime _SaveDate;
        public String _FileNameOnSave;
        public String _FileNameOnLoad;
        public String _ProductName;
        /// <summary>
        /// Excluded from the file. Deserialize fills it with one line per remapped, converted or
        /// kept parameter name.
        /// </summary>
        [NonSerialized]
        public System.Text.StringBuilder UnknownConstructionParamTypeToNameMapDeserializationInfos;
        /// <summary>
        /// Keys are negative ConstructionParam values and values are their saved names. The map is
        /// null when the saving jaw had no negative keys.
        /// </summary>
        public Dictionary<int, string> UnknownConstructionParamTypeToNameMap;
        public String ImplantLibDir;
        public String LibDir;
        [NonSerialized()]
        public string AfterLoadingDoHandleNewDentalBaseErrorsThatHappenedMeanwhile = null;
        public ulong _DID;
        public int _CID;
        public bool _PPU;
        /// <summary>
        /// Nullable; it keeps the value Viewer.CustomerIDForBrandingPurposes had when the object
        /// was constructed.
        /// </summary>
        public int? _CIDBranding = null;


        [NonSerialized()]
        public bool? _PrecomputeAcceleratorsInBackgroundForJawAsyncIgnoreNextAsync;
        /// <summary>
        /// Set by Serialize to the clamped format version. A value above 1.1 turns on flag 1 for
        /// the stream adapter.
        /// </summary>
        public float? RequestedSaveSceneVersion;

        public bool? _TruSmileWasEnabledOnWrite;

        public List<String> _SessionEventLog;
        public Dictionary<String, uint> _StatisticEvents;

        public bool? SmileDesignWasOpenDuringSceneSave;
        /// <summary>
        /// Captured just before each write and set to null by
        /// DisposeAndDiscardEverythingIncludingLoadedData.
        /// </summary>
        public Dictionary<int, DentalConfig.RenderEffectSettings.RenderEffectSettings> SceneRenderEffectSettings = null;

        public Scene _scene;
        public Jaw _jaw;
        public TruSmileState _truSmileState;
        /// <summary>
        /// Holds "png" or "jpg", as lowercased by UpdateSceneScreenshot, and is read by
        /// SaveSceneScreenshotImageDataToFile.
        /// </summary>
        protected String _sceneScreenshotFormat;
        /// <summary>
        /// Layout: SceneScreenshotPrefixMarker, then a 4-byte image length, then the encoded image
        /// bytes. It is null when no screenshot has been stored.
        /// </summary>
        protected byte[] _prefixedSceneScreenshotBlob;
        #endregion

        #region Serialization

        /// <summary>
        /// A static hook shared by all instances. A handler may return a different stream;
        /// Serialize and Deserialize dispose that stream but never the one the caller passed in.
        /// </summary>
        [field: NonSerialized]
        public static event OnAdaptSceneStreamHandler OnAdaptSceneStream;
        /// <summary>
        /// With no handler, the stream and both ref values come back unchanged. With several
        /// handlers, the delegate returns the last handler's stream.
        /// </summary>
        public static Stream AdaptSceneStream(Stream fs, bool read, ref float requestedVersion, ref int flags)
        {
            if (OnAdaptSceneStream != null)
            {
                fs = OnAdaptSceneStream(fs, read, ref requestedVersion, ref flags);
            }
            return fs;
        }


        /// <summary>
        /// Writes this object to in_fs. It first clamps the format version from the argument or the
        /// settings and records it on the scene. The stream adapter then gets its chance to wrap
        /// the stream, and meshes may be cleaned. Writing happens under the visualization lock, the
        /// hourglass and a benchmark, with the jaw's start and end save events around it. The
        /// caller keeps ownership of in_fs.
        /// </summary>
        public void Serialize(Stream in_fs, float? CustomSaveSceneVersion = null)
        {
            Viewer.GarbageCollector();

            // Both values go to the stream adapter and stay 0 unless the clamped version is above
            // 1.1.
            float requestedVersion = 0;
            int flags = 0;

            // Stays true until the first write returns. As a result, the memory retry in the catch
            // block can only happen after that write has failed.
            bool bufferContentWasUpdated = true;

            //maximum sceneVersion
            float sceneVersion = CustomSaveSceneVersion ?? DentalData.Config.ApplicationSettings.SaveSceneVersion;
            // The chunk-size and temporary-file settings are applied to the viewer only when
            // configured, and this method does not reset them afterwards.
            if (DentalData.Config.ApplicationSettings.SaveSceneMaxChunkSizeMB > 0)
            {
                Viewer.SerializationMaxWriteChunkSizeMB = DentalData.Config.ApplicationSettings.SaveSceneMaxChunkSizeMB;
            }
            if (DentalData.Config.ApplicationSettings.SaveSceneUseTemporaryFile != null)
            {
                Viewer.SerializationUseTemporaryFile = DentalData.Config.ApplicationSettings.SaveSceneUseTemporaryFile.Value;
            }
            
            if (DentalData.Config.ApplicationSettings.SaveSceneVersionMaxAllowed > 0 && sceneVersion > DentalData.Config.ApplicationSettings.SaveSceneVersionMaxAllowed)
            {
                sceneVersion = DentalData.Config.ApplicationSettings.SaveSceneVersionMaxAllowed;
            }
            if (sceneVersion > 0 && sceneVersion > Viewer.SerializationFileFormatVersionMaxSupported)
            {
                sceneVersion = Viewer.SerializationFileFormatVersionMaxSupported;
            }
            if (sceneVersion < 1)
            {
                sceneVersion = 1;
            }
            if (sceneVersion < DentalData.Config.ApplicationSettings.SaveSceneVersionMinAllowed &&
                DentalData.Config.ApplicationSettings.SaveSceneVersionMinAllowed <= DentalData.Config.ApplicationSettings.SaveSceneVersionMaxAllowed)
            {
                sceneVersion = DentalData.Config.ApplicationSettings.SaveSceneVersionMinAllowed;
            }

            if (!double.IsNaN(sceneVersion) && sceneVersion > 0)
            {
                // The version is recorded only when a scene exists. The scene value is cleared in
                // finally, while RequestedSaveSceneVersion keeps its last value.
                if (_scene != null)
                {
                    _scene.SerializationNextFileFormatMinVersion = sceneVersion;
                    RequestedSaveSceneVersion = sceneVersion;
                    ErrorReporting.AddSessionEvent("SaveSceneRequestSaveSceneVersion(" + sceneVersion.ToString(CultureInfo.InvariantCulture) + ")");
                    // Added to this object's own log as well, so the file being written records
                    // its own requested version.
                    if (_SessionEventLog != null)
                        _SessionEventLog.Add("SaveSceneRequestSaveSceneVersion(" + sceneVersion.ToString(CultureInfo.InvariantCulture) + ")");
                }
            }

            // Example: a version of 1.2 gives flags 1 and requestedVersion 1.2. A version of 1.0
            // or 1.1 leaves both values at 0.
            if (RequestedSaveSceneVersion.GetValueOrDefault(0) > 1.1) // The flags 1 is enought to make the benefits of the wrapping file format available
            {
                flags |= 1;
                requestedVersion = RequestedSaveSceneVersion.Value;
            }

            // The false argument marks the adapter call as a write.
            Stream fs = AdaptSceneStream(in_fs, false, ref requestedVersion, ref flags);
            bool cleanUp;

            // This check happens before the try block, so a null stream throws before the jaw's
            // start or end save event is raised.
            if (fs == null)
                throw new Exception("Invalid File Stream!");

            // Optional cleanup of the meshes, controlled by a setting. Null and disposed viewer
            // objects are skipped.
            if (DentalData.Config.ApplicationSettings.DiscardInvalidTrianglesAndVerticesFromMeshStructureAndAddErrorLogBeforeSaveScene)
            {
                if (_scene != null)
                {
                    foreach (var vo in _scene.ViewerObjects)
                    {
                        if (vo != null && !vo.IsDisposedViewerObject)
                        {
                            vo.DiscardInvalidTrianglesAndVerticesFromMeshStructureAndAddErrorLog();
                        }
                    }
                }
            }

            this.SceneRenderEffectSettings = RenderEffectProvider.GetRenderEffectSettingsForSerialization(this._scene);

            var evArgs = new EventArgs();

            try
            {
                // The three guards are nested and are released in reverse order when the block
                // exits, including on exceptions.
                using (new DistanceToAntagonistVisualizationLock(true))
                {
                    using (new HourGlassHolder())
                    {
                        using (var bench = new BenchmarkToken("Scene Serialize"))
                        {
                            // The start event is paired with the end event in finally, which runs
                            // whether the write succeeds or fails.
                            if (_jaw != null)
                                _jaw.OnSaveSceneStartInvokeEventHandler(this, evArgs);

                            // On writes, cleanUp always comes back false because the async path
                            // requires forWriting to be false.
                            IFormatter formatter = CreateAndSetupBinaryFormatter(true, out cleanUp);
                            formatter.SerializeNoWarn(fs, this);
                            bufferContentWasUpdated = false;
                        }
                    }
                }
            }
            catch (IOException iox)
            {
                // I/O errors and access errors are traced and rethrown without ErrorReporting and
                // without a retry.
                Trace.WriteLine("SaveSceneIOExceptionOccured: " + iox.GetExceptionMessageIncludingInnerExceptions());
                throw;
            }
            catch (UnauthorizedAccessException ex)
            {
                Trace.WriteLine("SaveSceneIOExceptionOccured: " + ex.GetExceptionMessageIncludingInnerExceptions());
                throw;
            }
            catch (Exception ex)
            {
                ErrorReporting.HandleException(ex, false);
                if (bufferContentWasUpdated)
                {
                    // Detects memory failures either by type or by "memory" appearing anywhere in
                    // the exception text, for example an OutOfMemoryException wrapped as an inner
                    // exception.
                    if ((ex is OutOfMemoryException) || ex.ToString().ToLowerInvariant().Contains("memory"))
                    {
                        // Allow trying to get serialization to work with freeing passive deformations
                        bool freedCaches = false;
                        if (_scene != null)
                        {
                            foreach (var vo in _scene.ViewerObjects)
                            {
                                if (!vo.IsDisposedViewerObject)
                                {
                                    try
                                    {
                                        // freedCaches becomes true if any object freed anything. A
                                        // failure on one object is swallowed so the remaining
                                        // objects still get processed.
                                        freedCaches |= vo.FreeformDestroyPassiveDeformationInformation(false);
                                        freedCaches |= vo.DestroyMeshAccelerators();
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                            }
                        }

                        if (freedCaches)
                        {
                            using (new HourGlassHolder())
                            {
                                // Truncates the partial output before writing again, which
                                // requires fs to be seekable and writable. If this throws, the new
                                // exception leaves the catch block in place of the original one.
                                fs.Seek(0, SeekOrigin.Begin);
                                fs.SetLength(0);
                                IFormatter formatter = CreateAndSetupBinaryFormatter(true, out cleanUp);
                                formatter.SerializeNoWarn(fs, this);
                                // Returning from inside the catch still runs the finally block,
                                // which disposes any wrapped stream and raises the end event.
                                return;
                            }
                        }
                    }
                }
                // Rethrows when the error was not memory-related or when no cache could be freed.
                throw;
            }
            finally
            {
                // Only a stream created by the adapter is disposed here, because in_fs stays the
                // caller's responsibility.
                Viewer.GarbageCollector();
                if (fs != null && fs != in_fs)
                {
                    fs.Dispose();
                }

                if (_scene != null)
                {
                    // Clears the version request so it cannot affect later saves of this scene.
                    _scene.SerializationNextFileFormatMinVersion = null;
                }

                if (_jaw != null)
                    _jaw.OnSaveSceneEndInvokeEventHandler(this, evArgs);
            }

        }

        /// <summary>
        /// Reads a SceneFile from in_fs, after the stream adapter has had its chance to wrap it.
        /// When a jaw is present, it then attaches a dispatcher, refreshes implant configs,
        /// converts the deprecated parameter, remaps unknown parameters and notifies the jaw, in
        /// that order. The result may be null if the stream holds a null graph. The caller keeps
        /// ownership of in_fs.
        /// </summary>
        public static SceneFile Deserialize(Stream in_fs)
        {
            Viewer.GarbageCollector();

            float requestedVersion = 0;
            int flags = 0;

            // The true argument marks this as a read. The ref values are not used after the call.
            Stream fs = AdaptSceneStream(in_fs, true, ref requestedVersion, ref flags);

            if (fs == null)
                throw new Exception("Invalid File Stream!");

                try
            {
                using (new HourGlassHolder())
                {
                    using (var bench = new BenchmarkToken("Scene Deserialize"))
                    {
                        bool cleanUp;
                        // cleanUp comes back true when a WPF application exists, the call is off
                        // its dispatcher thread and this is a read. In that case the Scene
                        // surrogate is registered.
                        IFormatter formatter = CreateAndSetupBinaryFormatter(false, out cleanUp);

                        SceneFile scene = formatter.DeserializeNoWarn<SceneFile>(fs);
                        // On the async path, Scene.OnDeserialization is called explicitly with
                        // null after the graph is loaded.
                        if (cleanUp && scene != null && scene._scene != null)
                            scene._scene.OnDeserialization(null);


                        if (scene != null && scene._jaw != null)
                        {
                            // Dispatcher.CurrentDispatcher returns the dispatcher of the calling
                            // thread and creates one if the thread has none.
                            if (Application.Current != null)
                                scene._jaw.Dispatcher = Application.Current.Dispatcher;
                            else
                                scene._jaw.Dispatcher = Dispatcher.CurrentDispatcher;

                            foreach (var tooth in scene._jaw.Teeth)
                            {
                                if (tooth == null)
                                    continue;


                                // Refreshes the implant library config from the ImplantLis part.
                                // If the stored selection is no longer valid, it selects the
                                // stored sub-type, type or library entry again recursively.
                                if (tooth.ImplantConfigSetup != null)
                                {
                                    // check if the configuration directories have moved since the scene was saved:
                                    var ic = tooth.ImplantConfigSetup.GetConfig(ToothPartType.ImplantLis);
                                    if (ic != null)
                                    {
                                        var part = tooth[ToothPartType.ImplantLis];
                                        if (part != null)
                                        {
                                            ic.UpdateImplantPerFileProperties(part, ToothPartType.ImplantLis);

                                            if (!ic.IsSelectionValid())
                                            {
                                                ic.SetSelectedRecursive(ic.SelectedSubTypeOrTypeOrLibraryEntry);
                                            }
                                        }
                                    }
                                }

                                // Each fixation plate part is cast to AnchorPin, and its
                                // artificial tooth's fixation config is refreshed from that part.
                                if (tooth[ToothPartType.ImplantFixationPlate] != null)
                                {
                                    foreach (var attachmentRootPart in tooth.GetPartsOfTypes(ToothPartType.ImplantFixationPlate))
                                    {
                                        (attachmentRootPart as AnchorPin).ArtificialTooth.ImplantConfigs.FixationConfig.UpdateImplantPerFileProperties(attachmentRootPart, ToothPartType.ImplantFixationPlate);
                                    }
                                }

                                if (tooth.ImplantConfig != null && tooth[ToothPartType.ImplantSimpelCoverOnDrill] != null)
                                {
                                    tooth.ImplantConfig.UpdateImplantPerFileProperties(tooth[ToothPartType.ImplantSimpelCoverOnDrill], ToothPartType.ImplantSimpelCoverOnDrill);
                                }

                                // The conversion runs per tooth, after the implant refreshes for
                                // that tooth.
                                ConvertDepricatedVirtualExtractionOrCopyInWizardMode(tooth);
                            }


                            // For each saved key with a non-blank name, the name is first tried as
                            // an enum name, then converted through ProjectFileXML. Example: key -7
                            // saved as "FooParam" in a build where FooParam has value 42 gives
                            // map[-7] = 42. Enum.TryParse also accepts numeric text, so a saved
                            // name "-7" maps the key to itself.
                            var unknownMap = scene.UnknownConstructionParamTypeToNameMap;
                            if (unknownMap != null && unknownMap.Count > 0)
                            {
                                scene.UnknownConstructionParamTypeToNameMapDeserializationInfos = new StringBuilder();
                                try
                                {
                                    Dictionary<int, ConstructionParam> map = new Dictionary<int, ConstructionParam>();

                                    foreach (var key in unknownMap.Keys)
                                    {
                                        string value = unknownMap[key];
                                        if (!String.IsNullOrWhiteSpace(value))
                                        {
                                            ConstructionParam p;
                                            if (Enum.TryParse(value, out p))
                                            {
                                                map[key] = p;
                                                scene.UnknownConstructionParamTypeToNameMapDeserializationInfos.AppendLine("UnknownConstructionParamToKnownRemapping(" + value + "->" + p.ToString() + ")");
                                            } 
                                            else if (!String.IsNullOrWhiteSpace(value))
                                            {
                                                ConstructionParam result = ProjectFileXML.Parameter.ConvertFromString(value);
                                                // A conversion result equal to the old key only logs
                                                // a "Keeping" line and adds nothing to the map.
                                                if ((int)result != key)
                                                {
                                                    scene.UnknownConstructionParamTypeToNameMapDeserializationInfos.AppendLine("UnknownConstructionParamRemapping(" + value + "->" + result.ToString() + ")");
                                                    map[key] = result;
                                                }
                                                else
                                                {
                                                    scene.UnknownConstructionParamTypeToNameMapDeserializationInfos.AppendLine("UnknownConstructionParamKeeping(" + value + "->" + result.ToString() + ")");
                                                }
                                            }
                                        }
                                    }

                                    // Teeth are updated only when at least one key was mapped. Any
                                    // exception in this block is reported, and loading continues.
                                    if (map.Count > 0)
                                    {
                                        foreach (var tooth in scene._jaw.Teeth)
                                        {
                                            tooth.OnDeserializeApplyUnknownConstructionParamTypeToNameMap(map);
                                        }
                                    }

                                }
                                catch (Exception unError)
                                {
                                    ErrorReporting.HandleException(new Exception("UnknownConstructionParamTypeToNameMap crash", unError), false);
                                }
                            }

                            // The jaw is notified only after all per-tooth fixes and the remapping
                            // are done.
                            scene._jaw.OnDeserializedSceneFile();
                            // Keeps the result for the caller. The finally block calls the same
                            // method again and discards that result.
                            scene.AfterLoadingDoHandleNewDentalBaseErrorsThatHappenedMeanwhile = DentalData.Config.DoHandleNewDentalBaseErrorsThatHappenedMeanwhile();
                        }

                        return scene;
                    }
                }
            }
            catch (TypeLoadException ex)
            {
                // Wraps the exception so the report names the type that failed to load, then
                // rethrows it.
                DentalConfig.ErrorReporting.HandleException(new Exception("Scene deserialization could not load type: " + ex.TypeName, ex));
                throw;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Disposes only a stream created by the adapter. Pending base errors are handled
                // and garbage is collected whether loading succeeded or not.
                if (fs != null && fs != in_fs)
                {
                    fs.Dispose();
                }
                DentalData.Config.DoHandleNewDentalBaseErrorsThatHappenedMeanwhile();
                DentalBaseDotNet.Viewer.GarbageCollector();
            }
        }

        /// <summary>
        /// Applies only when the tooth both uses and holds the deprecated parameter with a value
        /// other than NA. The four set modes are copied as integers to VirtualExtractionType, and
        /// every other value goes to VirtualExtractionMode.
        /// </summary>
        private static void ConvertDepricatedVirtualExtractionOrCopyInWizardMode(Tooth tooth)
        {
            var vearaty = ConstructionParam.VirtualExtractionOrCopyInWizardMode;
            if (tooth.UsedConstructionParams.Contains(vearaty) && tooth.ConstructionParameters.ContainsKey(vearaty))
            {
                DentalData.VirtualExtractionOrCopyInWizardMode vear = tooth.GetConstructionParamAsEnum<DentalData.VirtualExtractionOrCopyInWizardMode>(vearaty, VirtualExtractionOrCopyInWizardMode.NA);
                if (vear != VirtualExtractionOrCopyInWizardMode.NA)
                {
                    // Holds the old value of DebugConstructionParamBackups. Backups are switched
                    // off during the write and the old value is restored in finally, even if the
                    // write throws.
                    bool notBackupOld = DentalData.Config.ApplicationSettings.DebugConstructionParamBackups;
                    try
                    {
                        DentalData.Config.ApplicationSettings.DebugConstructionParamBackups = false;
                        if (vear == DentalData.VirtualExtractionOrCopyInWizardMode.ToothSetWithAttachments ||
                            vear == DentalData.VirtualExtractionOrCopyInWizardMode.ToothSetWithAttachmentsAndImplants ||
                            vear == DentalData.VirtualExtractionOrCopyInWizardMode.ImplantSet ||
                            vear == DentalData.VirtualExtractionOrCopyInWizardMode.ImplantSetWithRectangleTreatedOnly)
                        {
                            // these are set cases
                            tooth.SetConstructionParamAsInteger(ConstructionParam.VirtualExtractionType, (int)vear);
                            // as the ConstructionParam.VirtualExtractionOrCopyInWizardMode should not exist - better add an explicit default value to it below.
                        }
                        else
                        {
                            tooth.SetConstructionParamAsInteger(ConstructionParam.VirtualExtractionMode, (int)vear);
                            // as the ConstructionParam.VirtualExtractionOrCopyInWizardMode should not exist - better add an explicit default value to it below.
                        }
                    }
                    finally
                    {
                        DentalData.Config.ApplicationSettings.DebugConstructionParamBackups = notBackupOld;
                    }
                }
            }
        }

        /// <summary>
        /// Dispose and Discard everything including loaded data: call after serialization test
        /// </summary>
        public void DisposeAndDiscardEverythingIncludingLoadedData()
        {
            // important to remove the scene - because some sub configurations might not exist elsewhere then
            if (_scene != null)
                _scene.ClearScene();

            // After loading a file with no scene, this field is null: BinaryFormatter skips the
            // initializer, and OnSceneDeserialized assigns the field only when _scene is set. The
            // order matters: the scene is cleared first, then loaded viewer objects are disposed,
            // then the scene, then every jaw part.
            if (deserialisedViewerObjects != null)
            {
                foreach (var vo in deserialisedViewerObjects)
                {
                    vo.Dispose();
                }
            }

            if (_scene != null)
            {
                _scene.Dispose();
            }

            if (_jaw != null)
            {
                foreach (ToothPart tp in _jaw.AllParts)
                {
                    tp.Dispose();
                }
            }

            this.SceneRenderEffectSettings = null;
            Viewer.GarbageCollector();
        }
        #endregion


        /// <summary>
        /// Filled on load with the scene's known viewer objects so that
        /// DisposeAndDiscardEverythingIncludingLoadedData can dispose them.
        /// </summary>
        private List<ViewerObject> deserialisedViewerObjects = new List<ViewerObject>();

        /// <summary>
        /// Runs after this object's graph has been deserialized and copies
        /// _scene.ViewerObjectsKnown into a new list.
        /// </summary>
        [OnDeserialized]
        private void OnSceneDeserialized(StreamingContext context)
        {
            // if just scene is deserialized without Jaw-Reference, we need to clean manually
            if (_scene != null)
            {
                deserialisedViewerObjects = new List<ViewerObject>();
                foreach (var vo in _scene.ViewerObjectsKnown)
                {
                    deserialisedViewerObjects.Add(vo);
                }
            }
        }

        /// <summary>
        /// A null version makes Serialize(Stream) use the configured SaveSceneVersion.
        /// </summary>
        public void Serialize(string fileName)
        {
            Serialize(fileName, null);
        }
        /// <summary>
        /// Writes to a temporary file in the target directory and then replaces or moves it into
        /// place. Example: "C:\cases\A.dentalCAD" becomes "C:\cases\~A-&lt;local
        /// timestamp&gt;.tmp". For a bare file name, GetDirectoryName returns an empty string, so
        /// the temporary file is created relative to the current directory.
        /// </summary>
        public void Serialize(string fileName, float? CustomSaveSceneVersion)
        {
            string tempFileName = null;
            try
            {
                string dir = Path.GetDirectoryName(fileName);
                string fn = Path.GetFileNameWithoutExtension(fileName);
                string tmpfn = String.Format("~{0}-{1}.tmp", fn, DateTime.Now.ToString("yyyyMMddHHssfff", CultureInfo.InvariantCulture));
                tempFileName = Path.Combine(dir, tmpfn);
            }
            catch (Exception ex)
            {
                throw new Exception("temp file name generation failed.", ex);
            }

            try
            {
                Trace.WriteLine("SceneFile.SerializeToTempFile(File=\"" + tempFileName + "\")");
                // The share flags let other processes read, write or delete the file while it is
                // open. _FileNameOnSave is set before the write so the stored object contains the
                // target path.
                using (FileStream output = new FileStream(tempFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    _FileNameOnSave = fileName;
                    Serialize(output, CustomSaveSceneVersion);
                }

                Trace.WriteLine("SceneFile.SerializeMoveTempFile(From=\"" + tempFileName + "\",To=\"" + fileName + "\")");
                // The replace method, retry count and delay all come from settings, so sharing
                // violations on the target are retried.
                DentalConfig.Utils.FileUtil.ReplaceOrMoveAFileWithRetriesForFileSharingViolations(tempFileName, fileName, DentalData.Config.ApplicationSettings.SaveSceneUseNativeReplaceMethod, DentalData.Config.ApplicationSettings.SaveSceneRetryCountOnShareViolations, DentalData.Config.ApplicationSettings.SaveSceneRetryCountOnShareViolationsDelay, true);

                Trace.WriteLine("SceneFile.SerializeFinished(File=\"" + fileName + "\")");
                // The jaw's last-file data is updated only after the move has succeeded.
                if (_jaw != null)
                {
                    _jaw.LastSceneFileName = fileName;
                    _jaw.LastSceneSavedFileName = _FileNameOnSave;
                    _jaw.LastSceneSaveDateTime = _SaveDate; // Store the serialized date time info here - at least if quickload is used, otherwise the date time information is obtained from the file system
                }
                DentalData.Scene.LastSaveMeshSceneDir = System.IO.Path.GetDirectoryName(fileName); // This is a fallback value in the case, that JAW.LastSceneFileName gets accidentially cleared.

            }
            catch (Exception)
            {
                // Any failure removes the temporary file. An error during deletion is swallowed so
                // the original exception is the one rethrown. A failure while building the name
                // never reaches this block.
                try
                {
                    File.Delete(tempFileName);
                }
                catch (Exception)
                {
                }
                throw;
            }
        }

        /// <summary>
        /// Returns a new array on every call, so callers cannot change the marker that other
        /// callers see.
        /// </summary>
        public static byte[] SceneScreenshotPrefixMarker
        {
            get
            {
                // This is a the artificially generated "RANDOM" byte string of length 100: "DentalCADScreenShotForSceneHistoryPostFix"
                return new byte[] { 50, 201, 137, 93, 250, 21, 83, 43, 90, 222, 67, 180, 18, 70, 88, 96, 96, 44, 29, 127, 150, 51, 154, 136, 42, 180, 8, 76, 15, 38, 115, 71, 8, 237, 102, 121, 141, 199, 179, 15, 189, 90, 99, 244, 178, 76, 55, 129, 83, 155, 54, 167, 55, 138, 239, 77, 247, 195, 117, 134, 233, 162, 171, 109, 79, 116, 207, 19, 130, 231, 181, 45, 109, 13, 13, 242, 139, 82, 101, 78, 72, 255, 100, 167, 43, 49, 56, 62, 2, 23, 63, 91, 19, 28, 51, 2, 190, 48, 45, 90 }; 
            }
        }

        /// <summary>
        /// Example: a 100-byte marker plus the 4-byte length field gives 104.
        /// </summary>
        public static int SceneScreenshotPrefixLength
        {
            get
            {
                return SceneScreenshotPrefixMarker.Length + 4; // Prefix length marker 4 bytes, followed by the prefix
            }
        }

        /// <summary>
        /// Relies on the layout written by UpdateSceneScreenshot and copies everything after the
        /// prefix. Example: a 5104-byte blob returns 5000 bytes starting at offset 104. It returns
        /// null when there is no blob or when the blob is no longer than the prefix.
        /// </summary>
        public byte[] GetSceneScreenshotImageData()
        {
            if (_prefixedSceneScreenshotBlob == null)
                return null;

            int imageDataLength = _prefixedSceneScreenshotBlob.Length - SceneScreenshotPrefixLength;
            if (imageDataLength <= 0)
                return null;

            byte[] result = new byte[imageDataLength];
            Array.Copy(_prefixedSceneScreenshotBlob, SceneScreenshotPrefixLength, result, 0, imageDataLength);

            return result;
        }

        /// <summary>
        /// Example: "case.dentalCAD" with postfix P and ".png" gives "case.dentalCADP.png".
        /// </summary>
        public static string SaveSceneFileGenerateDefaultScreenshotName(string saveSceneFileName, string fileExtension)
        {
            return saveSceneFileName + DentalData.Config.ApplicationSettings.SaveSceneScreenshotPostfix + fileExtension;
        }

        /// <summary>
        /// Writes the image bytes from an UpdateSceneScreenshot result next to the scene file, only
        /// when the setting allows it. Item2 carries the extension, ".png" or ".jpeg". It returns
        /// the image path, or null when disabled, when given no data or on any error, which is
        /// logged as a session event.
        /// </summary>
        public static string SaveSceneScreenshotImageDataToFile(string saveSceneFileName, Tuple<byte[], string> screenshotInfoFromUpdateScreenshot)
        {
            string saveSceneFilename = saveSceneFileName;
            Tuple<byte[], string> imageInfo = screenshotInfoFromUpdateScreenshot;
                    
            if (DentalData.Config.ApplicationSettings.SaveSceneScreenshotToImageFile && imageInfo != null && imageInfo.Item1 != null)
            {
                string filename = SaveSceneFileGenerateDefaultScreenshotName(saveSceneFilename, imageInfo.Item2);

                try
                {
                    // An existing image is deleted first so the write creates a fresh file.
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }

                    File.WriteAllBytes(filename, imageInfo.Item1);
                    // Set the times here.
                    File.SetCreationTimeUtc(filename, System.IO.File.GetCreationTimeUtc(saveSceneFilename));
                    File.SetLastWriteTimeUtc(filename, System.IO.File.GetLastWriteTimeUtc(saveSceneFilename));

                    ErrorReporting.AddSessionEvent("SaveSceneScreenshotToImageFile(Filename: " + filename + ")");
                    return filename;
                }
                catch (Exception ex)
                {
                    ErrorReporting.AddSessionEvent("SaveSceneScreenshotToImageFileError(Filename: " + filename + ", Error:" + ex.GetExceptionMessageIncludingInnerExceptions() + ")");
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the stored blob's image to the given path, adding ".png" or ".jpg" according to
        /// _sceneScreenshotFormat. It returns the full path. It returns null when nothing is
        /// stored, and also null when the format is unknown or a file error occurs, both of which
        /// are logged.
        /// </summary>
        public string SaveSceneScreenshotImageDataToFile(string filenameWithoutImageFileFormatExtension)
        {
            using (var bench = new BenchmarkToken("SaveSceneScreenshotImageDataToFile(" + filenameWithoutImageFileFormatExtension + ")"))
            {
                string filename = filenameWithoutImageFileFormatExtension;
                try
                {
                    var data = GetSceneScreenshotImageData();
                    if (data == null)
                        return null;

                    string fileExtension;
                    // Compares against the lowercased format saved by UpdateSceneScreenshot; any
                    // other value throws and is handled by the catch below.
                    if (_sceneScreenshotFormat == "png")
                    {
                        fileExtension = ".png";
                    }
                    else if (_sceneScreenshotFormat == "jpg")
                    {
                        fileExtension = ".jpg";
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException("trying to save sceene screenshot with unknown image file format");
                    }

                    filename = filenameWithoutImageFileFormatExtension + fileExtension;
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }

                    File.WriteAllBytes(filename, data);

                    ErrorReporting.AddSessionEvent("SaveSceneScreenshotImageDataToFile(" + filename + ")");
                    return filename;
                }
                catch (Exception ex)
                {
                    ErrorReporting.AddSessionEvent("SaveSceneScreenshotImageDataToFileError(FileName: " + filename + ", Error:" + ex.GetExceptionMessageIncludingInnerExceptions());
                    return null;
                }
            }
        }

        /// <summary>
        /// Store Image of the current scene view, for Scene Store history dialog.
        /// </summary>
        /// <param name="requestedFormat, e.g. "jpg" or "png"</param>
        /// <param name="storeInSceneFile"></param>
        public Tuple<byte[], string> UpdateSceneScreenshot(string requestedFormat, bool storeInSceneFile)
        {
            // Renders the current view to an image in parallel projection without the scale
            // overlay and encodes it as PNG or JPEG. With storeInSceneFile set, it also stores the
            // image as the prefixed blob. It returns the bytes and extension, or null for a
            // missing or disposed scene, a zero view size, an unknown format or any error.
            using (var bench = new BenchmarkToken("SaveSceneUpdateSceneScreenshot(requestedFormat: " + requestedFormat + ", storeInSceneFile=" + storeInSceneFile + ")"))
            {
                try
                {
                    // The blob is cleared before anything else, so an early return, a failure or a
                    // call with storeInSceneFile false always leaves no screenshot stored.
                    _prefixedSceneScreenshotBlob = null;
                    if (_scene == null || _scene.IsDisposed)
                        return null;

                    if (_scene.ViewWidth == 0 || _scene.ViewHeight == 0)
                        return null;

                    // A null format throws here and is handled like any other error, yielding
                    // null.
                    requestedFormat = requestedFormat.ToLowerInvariant();
                    ImageFormat imageFormat;
                    string extension;
                    if (requestedFormat == "png")
                    {
                        imageFormat = ImageFormat.Png;
                        extension = ".png";
                    }
                    else if (requestedFormat == "jpg")
                    {
                        imageFormat = ImageFormat.Jpeg;
                        extension = ".jpeg";
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException("unknown file format for saving sceene screenshot");
                    }

                    // get size of app window in pixed
                    int appWindowWithInPixels = _scene.Width;
                    int appWindowHeightInPixels = _scene.Height;


                    // get resolution in pixels of saved screenshot from settings
                    int screenshotWidth = DentalData.Config.ApplicationSettings.SaveSceneScreenshotWidth;
                    int screenshotHeight = DentalData.Config.ApplicationSettings.SaveSceneScreenshotHeight;

                    // if explicit value do not exist, determine it from the app window size in pixels
                    if (screenshotWidth <= 0 && screenshotHeight <= 0 )
                    {
                        screenshotWidth = appWindowWithInPixels;
                        screenshotHeight = appWindowHeightInPixels;
                    }

                    // determine the aspect ratio of both the app window, and the screenshot size.
                    double screenshotAspectRatio;
                    double appWindowAspectRatio;
                    // Both ratios start out equal. Filling one missing side therefore reproduces
                    // the window's size on that side. Example: settings of 800 and 0 with a
                    // 1600x900 window give round(1600/1.778) = 900, so the image is 800x900.
                    appWindowAspectRatio = screenshotAspectRatio = (double)appWindowWithInPixels / (double)appWindowHeightInPixels;

                    // determine a default value for width and height individually
                    // and adapt both to the aspect ratio;
                    // implicit values are indicated by negative or zero resoulution parameters.
                    if (screenshotWidth <= 0)
                    {
                        screenshotWidth = (int)Math.Round(screenshotAspectRatio * appWindowHeightInPixels);
                        screenshotWidth = Math.Max(screenshotWidth, 1); // avoid zero or negative values
                    }
                    if (screenshotHeight <= 0)
                    {
                        screenshotHeight = (int)Math.Round((double)appWindowWithInPixels / screenshotAspectRatio);
                        screenshotHeight = Math.Max(screenshotHeight, 1); // avoid zero or negative values
                    }

                    // Limine calculation of scale factor seems awkard, but we need an explicit scale factor
                    // to adapt the view match on the available viewport cut of the app window
                    // instead of just the size of the app window.

                    // The image aspect rats, of image dimensions appearing equal on screen:
                    double imageAspectRatio = (double)screenshotWidth / (double)screenshotHeight;

                    // Convert back the renderer dimensions, scaling them with the corresponding aspect ratio factor - to
                    // avoid the broadening of the view window, which would be merely translated to the cut procedure
                    // perfomred by the ViewUtilities drawing function.
                    double viewportScaleFactor = imageAspectRatio / appWindowAspectRatio; // This needed to adapt view width and height to the requested size.
                    
                    
                    bool drawScaleOld = _scene.DrawScale;
                    _scene.Camera.GetViewMode();
                    double viewWidthOld = _scene.ViewWidth;
                    double viewHeightOld = _scene.ViewHeight;

                    // A factor of 1 or more widens the view, and a smaller factor heightens it.
                    // Example: a factor of 0.5 doubles the view height, so the drawn region
                    // matches the image ratio.
                    if (viewportScaleFactor >= 1.0)
                    {
                        viewWidthOld *= viewportScaleFactor;
                    }
                    else
                    {
                        viewHeightOld /= viewportScaleFactor;
                    }

                    Vec3 viewAxisRight = _scene.ViewAxisRight * viewWidthOld;
                    Vec3 viewAxisUp = _scene.ViewAxisUp * viewHeightOld;
                    // DrawToImage takes the corner of the region, which is the center minus half
                    // of both axis vectors, and the full axis vectors.
                    Vec3 viewTargetCenter = _scene.ViewCenter - (viewAxisRight + viewAxisUp) * 0.5;

                    // To setup parameters for DrawToImage, which calls ViewUtilities.DrawToImage - which in turn calls
                    // a ViewUtilities.UnifiedDrawBasedOnViewSetupCall - in which we need to set the render options
                    // for the viewer locally temporarily to a known state:
                    // a) to a parallel render mode - which is currently not guaranteed.
                    // b) without drawing a scale overlay
                    CameraUtils.TemporaryViewSetupGuard tempViewSetupGuardSceneForImageRendering = new CameraUtils.TemporaryViewSetupGuard(_scene.Camera);
                    // The camera guard and the saved DrawScale are both restored in finally, so
                    // the view is put back even if drawing or encoding throws.
                    try
                    {
                        _scene.Camera.SetViewMode(ViewerCamera.ViewMode.Parallel);
                        _scene.DrawScale = false;

                        BenchmarkToken bch = new BenchmarkToken("SaveSceneUpdateSceneScreenshot.DrawToImage");

                        var img = _scene.DrawToImage(
                            viewTargetCenter,
                            viewAxisRight,
                            viewAxisUp,
                            outputImageWidthInPixels: screenshotWidth);

                        // An empty image is turned into an exception so that the outer catch logs
                        // it and returns null.
                        if (img == null || img.Width == 0 || img.Height == 0)
                            throw new Exception("_scene.DrawToImage returned empty image");

                        bch.ShowTimeMessage(true, "(Width=" + img.Width + ", Height=" + img.Height + ")");

                        bch = new BenchmarkToken("SaveSceneUpdateSceneScreenshot.CreateImageFormat");

                        byte[] resultData;
                        using (System.IO.MemoryStream mem = new System.IO.MemoryStream())
                        {
                            img.Save(mem, imageFormat);
                            resultData = mem.ToArray();
                        }

                        bch.ShowTimeMessage(true, "(Width=" + img.Width + ", Height=" + img.Height + ", Bytes=" + resultData.Length + ")");


                        // BinaryWriter writes the marker bytes with no length prefix and the
                        // length as a 4-byte little-endian int. Example: a 5000-byte PNG with a
                        // 100-byte marker becomes a 5104-byte blob.
                        if (storeInSceneFile)
                        {
                            bch = new BenchmarkToken("SaveSceneUpdateSceneScreenshot.StoreToSceneFileObject");

                            using (System.IO.MemoryStream mem = new System.IO.MemoryStream())
                            {
                                using (BinaryWriter bw = new BinaryWriter(mem))
                                {
                                    bw.Write(SceneScreenshotPrefixMarker);
                                    bw.Write(resultData.Length);
                                    bw.Write(resultData);

                                    _prefixedSceneScreenshotBlob = mem.ToArray();
                                    _sceneScreenshotFormat = requestedFormat;
                                }
                            }
                            bch.ShowTimeMessage(true, "(Width=" + img.Width + ", Height=" + img.Height + ", Bytes=" + _prefixedSceneScreenshotBlob.Length + ")");
                        }
                        ErrorReporting.AddSessionEvent("SaveSceneScreenshotImageDataIntoSceneFile(Width=" + img.Width + ", Height=" + img.Height + ", Bytes=" + resultData.Length + ")");
                        // The tuple is returned whether or not the image was stored. Its extension
                        // is ".jpeg" for jpg, which is the form the static
                        // SaveSceneScreenshotImageDataToFile appends.
                        return new Tuple<byte[], string>(resultData, extension);
                    }
                    finally
                    {
                        _scene.DrawScale = drawScaleOld;
                        tempViewSetupGuardSceneForImageRendering.Dispose();
                        tempViewSetupGuardSceneForImageRendering = null;
                    }
                }
                catch (Exception ex)
                {
                    ErrorReporting.AddSessionEvent("SaveSceneScreenshotImageDataToFileError(requestedFormat: " + requestedFormat + ", Error:" + ex.GetExceptionMessageIncludingInnerExceptions());
                    return null;
                }
            }
        }

        /// <summary>
        /// Shows an open dialog filtered to .dentalCAD files and passes the chosen path to the
        /// path-based Deserialize overload. It returns null when the dialog is cancelled.
        /// </summary>
        public static SceneFile Deserialize()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.DefaultExt = ".dentalCAD";
            ofd.Filter = "Dental CAD Scene (.dentalCAD)|*.dentalCAD";
            if (System.Windows.Forms.DialogResult.OK == ofd.ShowDialog())
                return Deserialize(ofd.FileName);
            return null;
        }

        public override string ToString()
        {
            // The save date is formatted with the current culture.
            return "SceneFile(_FileNameOnSave=" + _FileNameOnSave + " _ProductName=" + _ProductName + " _SaveDate=" + _SaveDate.ToString() + "_CultureInfo=" + _CultureInfoString + " _CultureInfoUI=" + _CultureInfoUIString + " _CultureInfoSystem=" + _CultureInfoSystemString + ")";
        }

        /// <summary>
        /// Returns _CommandLine base64 decoded if it is not empty; If decoding fails(because _CommandLine is not encoded), it just returns _CommandLine.
        /// </summary>
        /// <returns></returns>
        public String CommandLine
        {
            get
            {
                // Null and empty values are returned unchanged. Text that is not valid Base64
                // makes FromBase64String throw, and the raw value is returned instead.
                if (string.IsNullOrEmpty(_CommandLine))
                {
                    return _CommandLine;
                }
                else
                {
                    try
                    {
                        return (new System.Text.UnicodeEncoding().GetString(System.Convert.FromBase64String(_CommandLine)));
                    }
                    catch(Exception)
                    {
                        return _CommandLine;
                    }
                }
            }
        }

        #region BinaryFormatter-Creation

        /// <summary>
        /// Builds a formatter whose surrogate selector is a SceneFileSurrogateSelector chained to
        /// the ExoNet defaults. The binder wraps the viewer binder; on reads it discards unknown
        /// types and logs each one as a session event. The out value reports whether the async
        /// Scene surrogate was registered, which happens only for reads by a WPF application off
        /// its dispatcher thread.
        /// </summary>
        private static IFormatter CreateAndSetupBinaryFormatter(bool forWriting, out bool asyncSceneDeserializationWithSurrogateCopy)
        {
            bool isAsyncDeserialization = Application.Current != null &&
                                          Application.Current.Dispatcher != null &&
                                          !Application.Current.Dispatcher.CheckAccess() &&
                                          forWriting == false;
            asyncSceneDeserializationWithSurrogateCopy=isAsyncDeserialization;
            return BinaryFormatterFactory.NewBinaryFormatter()
                .WithSurrogateSelector(
                    ()=> {
                        var surrogateSelector = new SceneFileSurrogateSelector(forWriting);

                        surrogateSelector.ChainSelector(
                            ExoNetSurrogateSelector.CreateWithDefaultSurrogates(
                                forWriting,
                                !forWriting,
                                new Action<string>((message) => { Trace.WriteLine(message); }
                                ))
                            );

                        if (isAsyncDeserialization)
                        {
                            // The surrogate is registered under an All-states context, so the base
                            // GetSurrogate lookup finds it without setting AsyncDeserialiation.
                            var context = new StreamingContext(StreamingContextStates.All);
                            var surrogate = new DeserializeSceneAsyncSurrogate(context);
                            surrogateSelector.AddSurrogate(typeof (Scene), context, surrogate);
                        }

                        return surrogateSelector;
                    })
                .WithSerializationBinder(
                    ()=> {
                        var binder = ExoNetSerializationBinder.CreateWithDefaultRebindings(
                            Viewer.GetSerializationBinder());
                        // Unknown types are discarded only when reading. When writing, this stays
                        // false.
                        binder.DiscardUnknownSerializedTypes = !forWriting;
                        binder.RegisterUnknownSerializedTypeCallback((_, type) =>
                        {
                            ErrorReporting.AddSessionEvent(
                                $"LoadSceneFile.DiscardingUnknownSerializedType(Type = \"{type.TypeName}\", Assembly = \"{type.AssemblyName}\")");
                        });
                        return binder;
                    })
                .Create();
        }

        /// <summary>
        /// Recovers the jaw's original project path from the saved session log, and only when that
        /// path is null and a log exists. Only the first event containing "ImportProjectOrJaw(" is
        /// used. Example: "ImportProjectOrJaw(C:/cases/x.dentalProject)" gives
        /// "C:\cases\x.dentalProject". If that event has no ".dentalProject", the path is set to an
        /// empty string. The result is logged, and any exception, such as one from a null jaw, is
        /// reported.
        /// </summary>
        private static void CheckOrRecoverProjectFileOriginallyLoaded(SceneFile sf)
        {
            try
            {
                if (sf._jaw.ProjectFileOriginallyLoaded == null && sf._SessionEventLog != null)
                {
                    foreach (string SessionEvent in sf._SessionEventLog)
                    {
                        string Id = "ImportProjectOrJaw(";
                        int idx = SessionEvent.IndexOf(Id);
                        if (idx >= 0)
                        {
                            idx = idx + Id.Length;
                            string Id2 = ".dentalProject";
                            int idx1 = SessionEvent.IndexOf(Id2, StringComparison.InvariantCultureIgnoreCase);
                            if (idx1 > 0)
                            {
                                idx1 = idx1 + Id2.Length;
                                string newValue = SessionEvent.Substring(idx, idx1 - idx).Replace("/", "\\");
                                sf._SessionEventLog.Add("LoadSceneDeterminedProjectFileOriginallyLoaded(\"" + newValue + "\")");
                                sf._jaw.ProjectFileOriginallyLoaded = newValue;
                                break;
                            }
                            else
                            {
                                sf._SessionEventLog.Add("LoadSceneDeterminedProjectFileOriginallyLoaded(\"\")");
                                sf._jaw.ProjectFileOriginallyLoaded = "";
                                break;
                            }

                        }
                    }
                }
            }
            catch (Exception e)
            {
                ErrorReporting.HandleException(e);
            }
        }
        #endregion

    }
}
