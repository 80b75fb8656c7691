// Stand-in for the host program's DentalData.ViewerObjectChangeNumbers; it declares what DentalHelperLib uses of it.
namespace DentalData
{
    public class ViewerObjectChangeNumbers
    {
        public static ViewerObjectChangeNumbers Invalid => new ViewerObjectChangeNumbers();
        public int MeshChangedNumber_IndexData { get; set; }
        public int MeshChangedNumber_VertexData { get; set; }
        public int MatrixChangedNumber { get; set; }
        public bool NoChangeDetectedIgnoreMatrix(ViewerObjectChangeNumbers other)
        {
            return other != null && MeshChangedNumber_IndexData == other.MeshChangedNumber_IndexData && MeshChangedNumber_VertexData == other.MeshChangedNumber_VertexData;
        }
        public bool NoChangeDetected(ViewerObjectChangeNumbers other)
        {
            return NoChangeDetectedIgnoreMatrix(other) && MatrixChangedNumber == other.MatrixChangedNumber;
        }
    }
}
