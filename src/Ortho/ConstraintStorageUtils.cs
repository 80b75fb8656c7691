/*
 * Saves and restores a step's orthodontic constraints on a ToothPart as mesh data, with one
 * integer count key per step and one delimited string per constraint. StoreConstraints writes the
 * count and the strings, ReadConstraints uses the count to know how many strings to parse, and
 * RemoveConstraintsFromMeshData nulls both out. Numbers are formatted with the invariant culture
 * so the text parses the same under any locale. AssertThatConstraintsAreEqual compares two lists,
 * for example a stored list and the one read back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using DentalBaseDotNet;
using DentalData;
using DentalServices;

namespace DentalHelperLib.Ortho;

public static class ConstraintStorageUtils
{
    private const string StepConstraintCountMarker = "Ortho_ConstraintCount";
    private const string StepConstraintMarker = "Ortho_Constraint";

    private const string StepConstraintIdMarker = "constraintId";
    private const string StepConstraintValueMarker = "value";
    private const string StepConstraintMaxBoundMarker = "maxBound";
    private const string StepConstraintMinBoundMarker = "minBound";
    private const string StepConstraintNameMarker = "constraintName";
    private const string StepConstraintTeethFdiMarker = "teethFdi";

    /// <summary>
    /// Per-constraint key, e.g. step "3" and index 0 give "Ortho_Constraint_3_0".
    /// </summary>
    private static string GetConstraintDataKey(string stepId, int constraintIndex) =>
        $"{StepConstraintMarker}_{stepId}_{constraintIndex.ToString(CultureInfo.InvariantCulture)}";

    public static void RemoveConstraintsFromMeshData(this ToothPart toothPart, int stepId)
    {
        string stepIdAsString = stepId.ToString(CultureInfo.InvariantCulture);
        // A missing count yields null, and the loop condition "i < null" is false, so nothing is
        // cleared in that case.
        int? existingConstraintCount = toothPart.GetMeshData_Int(StepConstraintCountMarker + "_" + stepIdAsString);
        for (int i = 0; i < existingConstraintCount; ++i)
        {
            toothPart.SetMeshData_String(GetConstraintDataKey(stepIdAsString, i), null);
        }

        // The count is nulled after the entries, so ReadConstraints then returns null for this
        // step.
        toothPart.SetMeshData_Int(StepConstraintCountMarker + "_" + stepIdAsString, null);
    }

    /// <summary>
    /// Stores constraints in mesh data string
    /// </summary>
    public static void StoreConstraints(
        this ToothPart toothPart,
        IReadOnlyList<ConstraintInfo> constraints,
        int stepId)
    {
        // A null list returns before any write, so data already stored for the step is left
        // unchanged.
        if (constraints is null)
        {
            return;
        }

        string stepIdAsString = stepId.ToString(CultureInfo.InvariantCulture);
        // Only indices below this count are read back, so entries left at higher indices by an
        // earlier, longer list are ignored.
        toothPart.SetMeshData_Int(StepConstraintCountMarker + "_" + stepIdAsString, constraints.Count);
        for (int i = 0; i < constraints.Count; i++)
        {
            ConstraintInfo constraint = constraints[i];
            // The attributes are written in a fixed order, and each one is parsed up to the marker
            // of the next, so this order must match the reader. An example is
            // "constraintId=7;constraintName=x;value=0.5;minBound=0;maxBound=1;teethFdi=11,21".
            toothPart.SetMeshData_String(GetConstraintDataKey(stepIdAsString, i),
                $"{StepConstraintIdMarker}={constraint.ConstraintId.ToString(CultureInfo.InvariantCulture)};" +
                $"{StepConstraintNameMarker}={constraint.ConstraintName};" +
                $"{StepConstraintValueMarker}={constraint.Value.ToString(CultureInfo.InvariantCulture)};" +
                $"{StepConstraintMinBoundMarker}={constraint.Bounds.Min.ToString(CultureInfo.InvariantCulture)};" +
                $"{StepConstraintMaxBoundMarker}={constraint.Bounds.Max.ToString(CultureInfo.InvariantCulture)};" +
                $"{StepConstraintTeethFdiMarker}={string.Join(",", constraint.TeethFdi.Select(toothNumber => toothNumber.ToString(CultureInfo.InvariantCulture)))}");
        }
    }

    /// <summary>
    /// Reads back the constraints written by <see cref="StoreConstraints" />.
    /// </summary>
    public static List<ConstraintInfo> ReadConstraints(this ToothPart toothPart, int stepId)
    {
        string stepIdAsString = stepId.ToString(CultureInfo.InvariantCulture);
        // This literal is the same key that StoreConstraints builds from StepConstraintCountMarker
        // and "_", and the two must stay identical.
        int? constraintCount = toothPart.GetMeshData_Int("Ortho_ConstraintCount_" + stepIdAsString);
        // Null means nothing was stored for the step, which differs from a stored count of zero:
        // that gives an empty list.
        if (constraintCount == null)
        {
            return null;
        }

        return toothPart.ReadConstraints(constraintCount.Value, stepIdAsString);
    }

    private static List<ConstraintInfo> ReadConstraints(
        this ToothPart toothPart,
        int constraintCount,
        string stepId)
    {
        List<ConstraintInfo> constraints = new();

        for (int constraintIndex = 0; constraintIndex < constraintCount; constraintIndex++)
        {
            string constraintData =
                toothPart.GetMeshData_String(GetConstraintDataKey(stepId, constraintIndex));
            // Each reader starts at the index the previous one returned, so attributes are
            // consumed left to right. If any step fails, or the string is null or empty, that
            // entry is skipped, so the list can be shorter than constraintCount.
            if (!constraintData.IsNullOrEmpty()
                && constraintData.TryReadNextAttributeInt(StepConstraintIdMarker, StepConstraintNameMarker,
                    0, out int startIndex, out int constraintId)
                && constraintData.TryReadNextAttributeString(StepConstraintNameMarker, StepConstraintValueMarker,
                    startIndex, out startIndex, out string constraintName)
                && constraintData.TryReadNextAttributeFloat(StepConstraintValueMarker, StepConstraintMinBoundMarker,
                    startIndex, out startIndex, out float constraintValue)
                && constraintData.TryReadNextAttributeFloat(StepConstraintMinBoundMarker, StepConstraintMaxBoundMarker,
                    startIndex, out startIndex, out float minBound)
                && constraintData.TryReadNextAttributeFloat(StepConstraintMaxBoundMarker, StepConstraintTeethFdiMarker,
                    startIndex, out startIndex, out float maxBound)
                && constraintData.TryReadLastAttributeToothNumberFdiList(StepConstraintTeethFdiMarker,
                    startIndex, out List<int> teethFdi))
            {
                ConstraintInfo constraint = new(
                    teethFdi,
                    constraintName,
                    constraintId,
                    new ConstraintBounds(minBound, maxBound),
                    constraintValue);
                constraints.Add(constraint);
            }
        }

        return constraints;
    }

    public static void AssertThatConstraintsAreEqual(
        IReadOnlyList<ConstraintInfo> constraints,
        IReadOnlyList<ConstraintInfo> testConstraints)
    {
        // Null and empty lists count as equal. If either side is null or empty, both must be.
        if (constraints is null || constraints.Count == 0 || testConstraints is null || testConstraints.Count == 0)
        {
            Trace.Assert((constraints is null || constraints.Count == 0)
                         && (testConstraints is null || testConstraints.Count == 0));
            return;
        }

        // Entries are compared pairwise by position, so the same constraints in a different order
        // fail.
        Trace.Assert(constraints.Count == testConstraints.Count);
        for (int i = 0; i < constraints.Count; i++)
        {
            ConstraintInfo constraint = constraints[i];
            ConstraintInfo testConstraint = testConstraints[i];

            // The floats are compared with a 0.0001 tolerance, since they may not match exactly
            // after the text round trip. ConstraintId is not compared.
            Trace.Assert(Math.Abs(testConstraint.Bounds.Min - constraint.Bounds.Min) < 0.0001);
            Trace.Assert(Math.Abs(testConstraint.Bounds.Max - constraint.Bounds.Max) < 0.0001);
            Trace.Assert(testConstraint.ConstraintName == constraint.ConstraintName);
            // The FDI tooth lists must match in order as well as in content.
            Trace.Assert(testConstraint.TeethFdi.SequenceEqual(constraint.TeethFdi));
            Trace.Assert(Math.Abs(testConstraint.Value - constraint.Value) < 0.0001);
        }
    }
}
