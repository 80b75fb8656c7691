// Stand-in for the host program's DentalBaseDotNet.Animation.Animation; it declares what DentalHelperLib uses of it.
namespace DentalBaseDotNet.Animation
{
    /// <summary>
    /// Stores tracks keyed by target and value type; RenderFramesEvent is never raised, and Dispose
    /// does nothing.
    /// </summary>
    public class Animation : System.IDisposable
    {
        private readonly System.Collections.Generic.Dictionary<DentalConfig.TrackIdentifier, DentalConfig.Track> _tracks = new System.Collections.Generic.Dictionary<DentalConfig.TrackIdentifier, DentalConfig.Track>();
        public int Duration { get; set; }
        public bool Loop { get; set; }
        public event RenderFramesEventHandler RenderFramesEvent;
        public void Append(DentalConfig.TrackIdentifier identifier, DentalConfig.Track track) { _tracks[identifier] = track; }
        public DentalConfig.Track Get(object target, ValueType valueType) { DentalConfig.Track track; return _tracks.TryGetValue(new DentalConfig.TrackIdentifier(target, valueType), out track) ? track : null; }
        public void Clear() { _tracks.Clear(); }
        public void Dispose() { }
    }
}
