/*
 * Colours pre-manufactured parts, and the parts they are fitted against, for the teeth of a jaw
 * that have a pre-manufactured reconstruction. Update keeps m_teeth in line with the jaw's list of
 * such teeth, and UpdateTooth builds or reuses a ToothInfo for each one. A ToothInfo listens to
 * mesh changes on both of its parts and recomputes the colouring texture in slot 0 through
 * PremanufacturedCronws. The jaw's part-changed event triggers another update or a removal for the
 * affected teeth, and Dispose removes the mesh listeners and clears the textures.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using DentalBaseDotNet;
using DentalData;

namespace DentalHelperLib
{
    /// <summary>
    /// Interaction logic for PreManufacturedVisualization.xaml
    /// </summary>
    public partial class PreManufacturedVisualization : UserControl, System.IDisposable
    {
        Jaw m_Jaw;
        /// <summary>
        /// Maps each tracked tooth to its entry; Dispose sets it to null, and UpdateTooth creates
        /// it again when needed.
        /// </summary>
        Dictionary<Tooth, ToothInfo> m_teeth = new Dictionary<Tooth, ToothInfo>();

        public PreManufacturedVisualization()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Does nothing unless a jaw was given; then it disposes every ToothInfo so mesh listeners
        /// are removed and texture slot 0 is cleared on the parts that are still alive.
        /// </summary>
        public void Dispose()
        {
            if (m_Jaw != null)
            {
                m_Jaw         = null;
                if (m_teeth != null)
                {
                    foreach (var ti in m_teeth.Values)
                    {
                        ti.Dispose();
                    }
                    m_teeth = null;
                }
            }
        }

        /// <summary>
        /// The part to fit against is chosen in the order ReverseOperation, PremanufacturedMerged,
        /// PremanufacturedRemainingCement, CementingSurface, and the triangle count is checked only
        /// on the one chosen; a ReverseOperation part with zero triangles therefore removes the
        /// tooth even if a CementingSurface exists.
        /// </summary>
        public void UpdateTooth(Tooth t)
        {
            if (m_teeth == null)
                m_teeth = new Dictionary<Tooth, ToothInfo>();
            ToothPart partPreManufactured = t[ToothPartType.PreManufactured];
            if (partPreManufactured == null || partPreManufactured.TriangleCount == 0)
            {
                this.RemoveTooth(t);
                return;
            }
            ToothPart partToConstrain = t[ToothPartType.ReverseOperation];
            if (partToConstrain == null)
                partToConstrain = t[ToothPartType.PremanufacturedMerged];
            if (partToConstrain == null)
                partToConstrain = t[ToothPartType.PremanufacturedRemainingCement];
            if (partToConstrain == null)
                partToConstrain = t[ToothPartType.CementingSurface];
            if (partToConstrain == null || partToConstrain.TriangleCount == 0)
            {
                this.RemoveTooth(t);
                return;
            }

            // now we are pretty certain we have a tooth with a pre manufactured element and a to-be-constrained part.
            ToothInfo ti = null;
            if (!m_teeth.ContainsKey(t))
            {
                m_teeth[t] = ti = new ToothInfo(t, partPreManufactured, partToConstrain);
            }
            else
            {
                ti = m_teeth[t];
            }
            // When the prefabricated part or the part being constrained has been replaced, the old
            // entry is disposed and rebuilt so listeners move to the new parts.
            if (ti.PreManufacturedPart != partPreManufactured || ti.PartToConstrain != partToConstrain)
            {
                ti.Dispose();
                m_teeth[t] = ti = new ToothInfo(t, partPreManufactured, partToConstrain);
            }

            // The colouring is recomputed on every call, including when the entry was reused
            // unchanged.
            ti.UpdateColors();
        }

        /// <summary>
        /// Does nothing for a tooth that is not tracked, or after Dispose has set m_teeth to null.
        /// </summary>
        public void RemoveTooth(Tooth t)
        {
            if (m_teeth != null && m_teeth.ContainsKey(t))
            {
                var ti = m_teeth[t];
                if (ti != null)
                    ti.Dispose();
                m_teeth.Remove(t);
            }
        }

        /// <summary>
        /// Stale teeth are removed first, iterating over a copy of the keys because RemoveTooth
        /// changes the dictionary; then every current pre-manufactured tooth is added or refreshed.
        /// </summary>
        public void Update()
        {
            if (m_Jaw == null)
                return;
            var lst = m_Jaw.AllTeethOfTypes(ReconstructionTypeCollection.PreManufactured);
            var lstOld = new List<Tooth>();
            if (m_teeth != null)
            {
                lstOld.AddRange(m_teeth.Keys);
            }
            foreach (var t in lstOld)
            {
                if (!lst.Contains(t))
                {
                    this.RemoveTooth(t);
                }
            }
            foreach (var t in lst)
            {
                this.UpdateTooth(t);
            }
        }

        public PreManufacturedVisualization(Jaw jaw) : this()
        {
            m_Jaw = jaw;
            if (m_Jaw != null)
            {
                // After subscribing, Update builds the initial entries for every pre-manufactured
                // tooth the jaw already has.
                m_Jaw.OnToothPartChanged += m_Jaw_OnToothPartChanged;
                Update();
            }
        }

        /// <summary>
        /// Reacts only for teeth already tracked: a tooth matches when it owns the changed part or
        /// when either of its stored parts is that part; the keys are copied because removing or
        /// replacing entries changes the dictionary.
        /// </summary>
        private void m_Jaw_OnToothPartChanged(object sender, DentalData.ChangedEventArgs e)
        {
            if (m_teeth == null)
                return;
            var part = e.Part;
            if (part != null)
            {
                foreach (var t in (new List<DentalData.Tooth>(m_teeth.Keys)))
                {
                    var ti = m_teeth[t];
                    if (ti != null)
                    {
                        if (t == part.Tooth || ti.PartToConstrain == part || ti.PreManufacturedPart == part)
                        {
                            // A missing WasAdded value counts as added, so only an explicit false
                            // removes the tooth.
                            if (!e.WasAdded.GetValueOrDefault(true))
                            {
                                RemoveTooth(t);
                            }
                            else
                            {
                                UpdateTooth(t);
                            }
                        }
                    }
                }
            }
        }


        class ToothInfo  : System.IDisposable
        {
            /// <summary>
            /// Weak references keep an entry from holding its parts alive; once a part has been
            /// collected, its getter returns null.
            /// </summary>
            System.WeakReference _preManufacturedPartRef = null;
            System.WeakReference _partToConstrainRef = null;
            /// <summary>
            /// The colouring goes to texture slot 0, which is also the slot Dispose clears.
            /// </summary>
            const int textureID = 0;
            /// <summary>
            /// Holds the object returned by the visualisation call; it is passed back on the next
            /// call and disposed in Dispose.
            /// </summary>
            System.IDisposable _accel;
            public ToothInfo(Tooth t, ToothPart preManufactured, ToothPart partToConstrain)
            {
                // When either part is null or both are the same part, no references are stored and
                // no listeners are attached, so both getters return null.
                if (preManufactured != null 
                    && partToConstrain != null 
                    && preManufactured != partToConstrain)
                {
                    _partToConstrainRef = new System.WeakReference(partToConstrain);
                    _preManufacturedPartRef = new System.WeakReference(preManufactured);
                    partToConstrain.OnMeshChanged += this.partToConstrain_OnMeshChanged;
                    preManufactured.OnMeshChanged += this.preManufactured_OnMeshChanged;
                }
            }

            /// <summary>
            /// Recolours whenever the changed object is a ToothPart that belongs to a tooth.
            /// </summary>
            void preManufactured_OnMeshChanged(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged, bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
            {
                var part = objThatChanged as ToothPart;
                if (part != null && part.Tooth != null)
                {
                    this.UpdateColors();
                }
            }

            /// <summary>
            /// Same rule as the pre-manufactured handler, applied to the part being fitted against.
            /// </summary>
            void partToConstrain_OnMeshChanged(ViewerObject objThatChanged, bool MeshCoordinateSystemTransformationChanged, bool VertexPositionDataChanged, bool TriangleIndexDataChanged, int MeshChangeIdentifier, ref bool sendLaterAgainPlease)
            {
                var part = objThatChanged as ToothPart;
                if (part != null && part.Tooth != null)
                {
                    this.UpdateColors();
                }
            }

            public Tooth Tooth
            {
                get
                {
                    return this.PreManufacturedPart?.Tooth;
                }
            }

            public ToothPart PreManufacturedPart
            {
                get
                {
                    if (_preManufacturedPartRef != null)
                        return _preManufacturedPartRef.Target as ToothPart;
                    else
                        return null;
                }
            }


            public ToothPart PartToConstrain
            {
                get
                {
                    if (_partToConstrainRef != null)
                        return _partToConstrainRef.Target as ToothPart;
                    else
                        return null;
                }
            }

            /// <summary>
            /// Detaches both mesh handlers and clears texture slot 0 on each part that is still
            /// alive, then disposes the visualisation object.
            /// </summary>
            public void Dispose()
            {
                var ptc = PartToConstrain;
                var ppm = PreManufacturedPart;
                if (ptc != null)
                {
                    ptc.OnMeshChanged -= this.partToConstrain_OnMeshChanged;
                    ptc.SetTexture(0, false, null);
                }
                if (ppm != null)
                {
                    ppm.OnMeshChanged -= this.preManufactured_OnMeshChanged;
                    ppm.SetTexture(0, false, null);
                }
                _preManufacturedPartRef = null;
                ptc = null;
                if (_accel != null)
                {
                    _accel.Dispose();
                    _accel = null;
                }

            }

            /// <summary>
            /// The deviation range passed in runs from -0.01 to 0.3, and the returned object
            /// replaces _accel so the next call receives it.
            /// </summary>
            public void UpdateColors()
            {
                var minDev = -0.01;
                var maxDev = 0.3;
                this._accel = PremanufacturedCronws.VisualizeConstraintsForPremanufacturedTooth(
                            this.PartToConstrain,
                            this.PartToConstrain.AxisOcclusal,
                            this.PreManufacturedPart,
                            ToothInfo.textureID,
                            _accel,
                            minDev,
                            maxDev
                        );
            }
        }

    }
}
