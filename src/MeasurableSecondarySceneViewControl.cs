/*
 * Adds measurement support to the secondary scene view without changing the base class's object
 * mirroring. Both constructors pass straight to the base class. The conversion and marker hooks do
 * nothing by default, and all three space-ruler flags are fixed. Subclasses raise
 * SpaceRulerMarkerUpdateNeeded through OnSpaceRulerMarkerUpdateNeeded.
 */
using DentalBaseDotNet;
using DentalConfig;
using DentalConfig.UI;
using DentalData;
using DentalServices;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace DentalHelperLib
{
    public class MeasurableSecondarySceneViewControl : SecondarySceneViewControl, IMeasurableSecondarySceneView
    {
        public MeasurableSecondarySceneViewControl() : base()
        {
        }

        public MeasurableSecondarySceneViewControl(Scene primaryScene, Jaw jawIfExists, bool ShareRenderContextWithMainScene)
                                                        : base(primaryScene, jawIfExists, ShareRenderContextWithMainScene)
        {
        }

        /// <summary>
        /// Empty hook that subclasses override to react after the marker objects change.
        /// </summary>
        public virtual void PostMarkerUpdate(List<ViewerObject> markers)
        {
        }

        /// <summary>
        /// Identity mapping by default, matching the base class's GetSecondaryCoordinate, which
        /// also returns its input unchanged.
        /// </summary>
        public virtual ObjectPartInfo ConvertObjectPartInfoFromSecondaryScene(ObjectPartInfo opiSecondary)
        {
            return opiSecondary;
        }

        public bool SpaceRulerFullSupport => true;

        public bool SpaceRulerAllSupport => true;

        public bool DoNotAddArrowOrTextMarkers => false;

        public event EventHandler SpaceRulerMarkerUpdateNeeded;

        public virtual void OnSpaceRulerMarkerUpdateNeeded()
        {
            // The event arguments are passed as null, so handlers must not dereference them.
            SpaceRulerMarkerUpdateNeeded?.Invoke(this, null);
        }
    }
}
