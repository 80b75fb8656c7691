// Stand-in for the host program's DentalData.Jaw; it declares what DentalHelperLib uses of it.
using System.Collections.Generic;
using System.Linq;
using DentalBaseDotNet;

namespace DentalData
{
    public class Jaw
    {
        public class SmileDesignSettings
        {
            public class MouthShadingSettings { }
            public Dictionary<string, System.Drawing.Color> colors;
        }
        // Text files that are stored with the scene for debugging.
        public class SceneFileDebugInformationStore
        {
            public List<string> TextFiles { get; } = new List<string>();
            public void AddTextFile(string fileName) { TextFiles.Add(fileName); }
        }
        public ToothList Teeth { get; set; } = new ToothList();
        public IEnumerable<Tooth> UpperTeeth => Teeth.Where(t => t.IsUpper == true);
        public IEnumerable<Tooth> LowerTeeth => Teeth.Where(t => t.IsUpper == false);
        // Parts that belong to the jaw but to no tooth.
        public List<ToothPart> Parts { get; set; } = new List<ToothPart>();
        public List<ToothPart> AllPartsOfType(ToothPartType type) => AllParts().Where(p => p.PartType == type).ToList();
        public List<ToothPart> AllPartsOfTypes(IEnumerable<ToothPartType> types) => AllParts().Where(p => types.Contains(p.PartType)).ToList();
        public List<ToothPart> GetAllPartsByTypeOrderedByTypeList(params ToothPartType[] types) => types.SelectMany(t => AllPartsOfType(t)).ToList();
        private IEnumerable<ToothPart> AllParts() => Teeth.SelectMany(t => t.Parts).Concat(Parts).Distinct();
        public string ProjectDir { get; set; }
        public string ProjectName { get; set; }
        public string ConstructionInfoFile { get; set; }
        public string ModelInfoFile { get; set; }
        public string ScanInfoFile { get; set; }
        public string DesignGUID { get; set; }
        public Vec3 AxisNasal { get; set; }
        public bool AxisNasalIsDefinedExplictely { get; set; }
        public bool HasArticulatorDataAlignmentAssumed { get; set; }
        public bool? SmileDesignWasStartedOnce { get; set; }
        public SmileDesignSettings smileDesignSettings { get; set; }
        public SceneFileDebugInformationStore SceneFileDebugInformation { get; } = new SceneFileDebugInformationStore();
        public DicomInfo DicomInfo { get; set; }
        public List<DicomScan> DicomHeadScans { get; set; } = new List<DicomScan>();
        public DentalConfig.ImplantPlanningData ImplantPlanningData { get; set; }
        public System.Windows.Threading.Dispatcher Dispatcher { get; set; }
        public bool? OverdentureWorkflowTriggeredByUser { get; set; }
    }
}
