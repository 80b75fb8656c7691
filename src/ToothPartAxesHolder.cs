/*
 * Describes one axis source for display: a tooth part, a tooth, or a fixed name with an occlusal
 * axis. Parts and teeth are held only through weak references, so the holder does not keep them
 * alive. Each property reads from the part if it is still alive, then the tooth, then the stored
 * name and axis. The static builder makes one holder per part plus one per qualifying tooth,
 * optionally sorted by display name.
 */
using System.Collections.Generic;
using DentalBaseDotNet;
using DentalConfig;
using DentalData;
using System;

namespace DentalHelperLib
{
    public class ToothPartAxesHolder
    {
        private WeakReference<Tooth> _t;
        private WeakReference<ToothPart> _tp;

        /// <summary>
        /// Equality is identity of the live part, else of the live tooth, else a case-insensitive
        /// name match; a holder whose target was collected and whose name is empty equals nothing,
        /// not even itself.
        /// </summary>
        public override bool Equals(object obj)
        {
            ToothPartAxesHolder h = obj as ToothPartAxesHolder;

            if (h is null)
            {
                return false;
            }

            ToothPart tp = null;

            if (_tp != null && _tp.TryGetTarget(out tp))
            {
                return ReferenceEquals(tp, h.ToothPart);
            }

            Tooth t = null;

            if (_t != null && _t.TryGetTarget(out t))
            {
                return ReferenceEquals(t, h.Tooth);
            }

            if (!string.IsNullOrEmpty(_nameShort))
            {
                return _nameShort.Equals(h.NameShort, StringComparison.InvariantCultureIgnoreCase);
            }

            return false;
        }

        /// <summary>
        /// A constant hash stays consistent with Equals whichever field decides equality, including
        /// after weak targets are collected; hash-based collections then put every holder in one
        /// bucket.
        /// </summary>
        public override int GetHashCode()
        {
            return 0;
        }

        private string _nameShort = string.Empty;

        /// <summary>
        /// NaN marks that no occlusal axis was given; only the name-and-vector constructor sets it.
        /// </summary>
        private Vec3 _axisOcclusal = Vec3.NaN;

        public static List<ToothPartAxesHolder> ToothPartsToToothPartAxesHolders(List<ToothPart> parts, bool sort = true)
        {
            if (parts is null)
            {
                return new List<ToothPartAxesHolder>();
            }

            List<ToothPartAxesHolder> res = new List<ToothPartAxesHolder>();
            List<Tooth> tos = new List<Tooth>();

            foreach (var p in parts)
            {
                res.Add(new ToothPartAxesHolder(p));

                // The tos list ensures a tooth shared by several parts gets only one holder.
                foreach (var t in p.Teeth)
                {
                    // A tooth is added only if its reconstruction type is in the reconstruction
                    // collection and its insertion axis is finite and non-zero.
                    if (tos.Contains(t) == false
                        && ReconstructionTypeCollection.TeethWithReconstructions.Contains(t.ReconstructionType)
                        && t.AxisInsertion.isNaN_Or_Infinity == false
                        && t.AxisInsertion.isZeroVector == false)
                    {
                        res.Add(new ToothPartAxesHolder(t));
                        tos.Add(t);
                    }
                }
            }

            if (sort)
            {
                Sort(ref res);
            }

            return res;
        }

        public static void Sort(ref List<ToothPartAxesHolder> list)
        {
            // The comparison is case-sensitive and culture-aware; tooth names here are translated
            // labels, so the order can differ between languages.
            list.Sort((p1, p2) =>
            {
                return string.Compare(p1.NameShort, p2.NameShort, false);
            });
        }

        public ToothPart ToothPart
        {
            get
            {
                ToothPart t = null;

                if (_tp != null && _tp.TryGetTarget(out t))
                {
                    return t;
                }

                return null;
            }
        }

        public Tooth Tooth
        {
            get
            {
                Tooth t = null;

                if (_t != null && _t.TryGetTarget(out t))
                {
                    return t;
                }

                return null;
            }
        }

        public ToothPartAxesHolder(Tooth t)
        {
            _t = new WeakReference<Tooth>(t);
        }

        public ToothPartAxesHolder(ToothPart tp)
        {
            _tp = new WeakReference<ToothPart>(tp);
        }

        public ToothPartAxesHolder(string name, Vec3 vec)
        {
            _nameShort = name;
            _axisOcclusal = vec;
        }

        public Vec3 AxisOcclusal
        {
            get
            {
                ToothPart t = null;

                if (_tp != null && _tp.TryGetTarget(out t))
                {
                    return t.AxisOcclusal;
                }

                return _axisOcclusal;
            }
        }

        public Vec3 AxisInsertion
        {
            get
            {
                Tooth t = null;

                if (_t != null && _t.TryGetTarget(out t))
                {
                    return t.AxisInsertion;
                }

                // Only tooth holders have an insertion axis; part holders, name holders and
                // holders whose tooth was collected return NaN.
                return Vec3.NaN;
            }
        }

        public string NameShort
        {
            get
            {
                ToothPart t = null;

                if (_tp != null && _tp.TryGetTarget(out t))
                {
                    return t.NameShort;
                }

                Tooth t2 = null;

                if (_t != null && _t.TryGetTarget(out t2))
                {
                    // Teeth have no stored name, so a translated label is built from the display
                    // tooth number.
                    return ConfigBase.Translation.StringFormat("SpaceRuler.AxisInsertionOfTooth", t2.ToothNumberForDisplay);
                }

                // Part and tooth holders have an empty stored name, so they return an empty string
                // once their target is collected.
                return _nameShort;
            }
        }
    }
}
