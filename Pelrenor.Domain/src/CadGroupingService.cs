/*
 * Groups the translation units named by an operation scope into translation groups for one
 * workspace revision. Analyze resolves each unit with its source snapshot, orders them by layout
 * and reading position, and turns manual overrides into fixed groups. It then walks the remaining
 * units in that order, scoring each neighbouring pair with geometric and style tests and closing
 * the open group whenever a pair is rejected. Group and analysis IDs are SHA-256 hashes of
 * length-prefixed strings, so identical inputs give identical IDs. The edge evidence list filled
 * during the walk is also read when an automatic group's confidence is derived.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Pelrenor.Domain;

/// <summary>Deterministically groups immutable explicit CAD objects for one revision and operation scope.</summary>
public sealed class CadGroupingService
{
    /// <summary>
    /// Only these object types can join automatically; the set ignores case, so "mtext" also
    /// qualifies.
    /// </summary>
    private static readonly HashSet<string> AutoSupportedTypes = new(StringComparer.OrdinalIgnoreCase) { "DBText", "MText" };

    /// <summary>
    /// Preconditions: the scope must match the workspace ID and current revision, and
    /// sourceLanguage must be non-blank with at most 64 characters. Unknown units, invalid
    /// overrides and cross-layout manual merges also throw instead of returning a partial result.
    /// </summary>
    public CadGroupingAnalysis Analyze(Workspace workspace, OperationScope scope, string sourceLanguage, IReadOnlyList<CadGroupingOverride>? overrides = null, CadGroupingPolicy? policy = null)
    {
        ArgumentNullException.ThrowIfNull(workspace);
        ArgumentNullException.ThrowIfNull(scope);
        if (scope.WorkspaceId != workspace.Id || scope.BaseRevision != workspace.Revision)
        {
            throw new InvalidOperationException("Grouping scope does not match the current workspace revision.");
        }

        if (string.IsNullOrWhiteSpace(sourceLanguage) || sourceLanguage.Length > 64)
        {
            throw new ArgumentException("Source language is invalid.", nameof(sourceLanguage));
        }

        // Without a policy, pairs need a score of at least 0.9 to merge.
        var activePolicy = policy ?? CadGroupingPolicy.Create(0.9);
        var nodes = scope.ExplicitUnitIds.Select(unitId => CreateNode(workspace, unitId)).ToArray();
        // ToDictionary throws if the scope lists the same unit twice.
        var nodeById = nodes.ToDictionary(node => node.Unit.Id);
        var ordered = OrderForAnalysis(nodes);
        // Records each unit's position in the full analysis order, so the walk below can tell
        // whether two automatic neighbours were adjacent before manual units were removed.
        var indexById = ordered.Select((node, index) => (node.Unit.Id, index)).ToDictionary(item => item.Id, item => item.index);
        var normalizedOverrides = (overrides ?? Array.Empty<CadGroupingOverride>()).ToArray();
        ValidateOverrides(normalizedOverrides, nodeById);
        // Units claimed by an override are left out of the automatic pass; ValidateOverrides has
        // already ensured that each unit appears in at most one override.
        var manualUnitIds = normalizedOverrides.SelectMany(item => item.UnitIds).ToHashSet();

        var groups = new List<CadTranslationGroup>();
        foreach (var item in normalizedOverrides)
        {
            var members = SortForReading(item.UnitIds.Select(unitId => nodeById[unitId]).ToArray());
            // A merge becomes one manual group with confidence 1 that is not auto-accepted;
            // EnsureSameLayout throws if its members span different spaces or layouts.
            if (item.Action == CadGroupingOverrideAction.Merge)
            {
                EnsureSameLayout(members);
                groups.Add(CreateGroup(workspace, members, sourceLanguage, 1d, CadGroupingDecisionSource.Manual, false, item.OverrideId, item.Reason));
            }
            else
            {
                // Any other action yields one single-member group per unit, each carrying the same
                // override ID and reason.
                groups.AddRange(members.Select(member => CreateGroup(workspace, [member], sourceLanguage, 1d, CadGroupingDecisionSource.Manual, false, item.OverrideId, item.Reason)));
            }
        }

        var edgeEvidence = new List<CadGroupingEdgeEvidence>();
        var automaticNodes = ordered.Where(node => !manualUnitIds.Contains(node.Unit.Id)).ToArray();
        var current = new List<GroupingNode>();
        // current holds the open run; each node either extends it through an accepted edge or
        // closes it and starts a new run.
        for (var i = 0; i < automaticNodes.Length; i++)
        {
            var node = automaticNodes[i];
            if (current.Count == 0)
            {
                current.Add(node);
                continue;
            }

            var previous = current[^1];
            // Example: ordered units A, B, C with B overridden leave automatic nodes A and C at
            // indexes 0 and 2, which are not contiguous. A score-0 rejected edge is recorded, so A
            // and C never merge across the manual unit.
            var contiguous = indexById[node.Unit.Id] == indexById[previous.Unit.Id] + 1;
            var edge = contiguous
                ? EvaluateEdge(previous, node, activePolicy)
                : new CadGroupingEdgeEvidence(previous.Unit.Id, node.Unit.Id, 0, false, new ReadOnlyCollection<string>(["block.manual_override_boundary"]));
            // Every edge is kept, including rejected and synthetic ones, and they all appear in
            // the returned evidence.
            edgeEvidence.Add(edge);
            if (edge.Accepted)
            {
                current.Add(node);
                continue;
            }

            // Passing the whole evidence list is enough, because CreateAutomaticGroup keeps only
            // edges whose two ends are both members.
            groups.Add(CreateAutomaticGroup(workspace, current, sourceLanguage, edgeEvidence));
            current = [node];
        }

        // The last run is still open here; it is empty only when there were no automatic nodes.
        if (current.Count > 0)
        {
            groups.Add(CreateAutomaticGroup(workspace, current, sourceLanguage, edgeEvidence));
        }

        // Groups are sorted top to bottom by mean member centre Y and then left to right by mean
        // X. GroupId breaks remaining ties, so the order does not depend on the order in which the
        // groups were built.
        var sortedGroups = groups
            .OrderByDescending(group => GroupCenterY(group, nodeById))
            .ThenBy(group => GroupCenterX(group, nodeById))
            .ThenBy(group => group.GroupId, StringComparer.Ordinal)
            .ToArray();

        // The analysis identity covers workspace, revision, scope, policy version and threshold.
        // The threshold uses round-trip formatting so that equal doubles give equal text. It also
        // covers the overrides and the group IDs in their final sorted order.
        var identity = new StringBuilder();
        AppendIdentity(identity, workspace.Id.Value);
        AppendIdentity(identity, workspace.Revision.Value.ToString(CultureInfo.InvariantCulture));
        AppendIdentity(identity, scope.Id.Value);
        AppendIdentity(identity, activePolicy.Version);
        AppendIdentity(identity, activePolicy.AutoMergeThreshold.ToString("R", CultureInfo.InvariantCulture));
        // Sorting by override ID makes the caller's list order irrelevant, but unit IDs inside
        // each override keep their given order.
        foreach (var item in normalizedOverrides.OrderBy(item => item.OverrideId, StringComparer.Ordinal))
        {
            AppendIdentity(identity, item.OverrideId);
            AppendIdentity(identity, item.Action.ToString());
            AppendIdentity(identity, item.Reason);
            foreach (var unitId in item.UnitIds)
            {
                AppendIdentity(identity, unitId.Value);
            }
        }

        foreach (var group in sortedGroups)
        {
            AppendIdentity(identity, group.GroupId);
        }

        // The first 24 hex characters keep 96 bits of the hash.
        var analysisId = "grouping_" + Sha256(identity.ToString())[..24];
        return new CadGroupingAnalysis(analysisId, workspace.Revision, activePolicy.Version, activePolicy.AutoMergeThreshold, new ReadOnlyCollection<CadTranslationGroup>(sortedGroups), new ReadOnlyCollection<CadGroupingEdgeEvidence>(edgeEvidence));
    }

    /// <summary>
    /// Throws if the unit is missing or its source snapshot cannot be found.
    /// </summary>
    private static GroupingNode CreateNode(Workspace workspace, UnitId unitId)
    {
        if (!workspace.TryGetUnit(unitId, out var unit) || !workspace.TryGetSource(unit.SourceId, out var source))
        {
            throw new InvalidOperationException("Grouping scope contains an unknown unit or source.");
        }

        return new GroupingNode(unit, source);
    }

    /// <summary>
    /// Override IDs must be unique under ordinal comparison. The used set spans all overrides, so a
    /// unit repeated within a single override is rejected just like one shared between two
    /// overrides.
    /// </summary>
    private static void ValidateOverrides(IReadOnlyList<CadGroupingOverride> overrides, IReadOnlyDictionary<UnitId, GroupingNode> nodes)
    {
        if (overrides.Select(item => item.OverrideId).Distinct(StringComparer.Ordinal).Count() != overrides.Count)
        {
            throw new InvalidOperationException("Grouping override IDs must be unique.");
        }

        var used = new HashSet<UnitId>();
        foreach (var item in overrides)
        {
            foreach (var unitId in item.UnitIds)
            {
                if (!nodes.ContainsKey(unitId))
                {
                    throw new InvalidOperationException("Grouping override references a unit outside the explicit scope.");
                }

                if (!used.Add(unitId))
                {
                    throw new InvalidOperationException("A unit cannot belong to multiple grouping overrides.");
                }
            }
        }
    }

    /// <summary>
    /// Every member is compared to the first member's Space and LayoutName, ignoring case.
    /// </summary>
    private static void EnsureSameLayout(IReadOnlyList<GroupingNode> members)
    {
        var first = members[0].Source;
        if (members.Any(member => !string.Equals(member.Source.Space, first.Space, StringComparison.OrdinalIgnoreCase) || !string.Equals(member.Source.LayoutName, first.LayoutName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("Manual merge cannot cross CAD Space or Layout boundaries.");
        }
    }

    /// <summary>
    /// A lone unit becomes a FallbackSingle group with confidence 1. A larger run gets the lowest
    /// score among its internal edges, i.e. its weakest link: accepted edges of 0.93 and 0.97 give
    /// 0.93. DefaultIfEmpty yields 0 if no edge matches.
    /// </summary>
    private static CadTranslationGroup CreateAutomaticGroup(Workspace workspace, IReadOnlyList<GroupingNode> members, string sourceLanguage, IReadOnlyList<CadGroupingEdgeEvidence> edges)
    {
        if (members.Count == 1)
        {
            return CreateGroup(workspace, members, sourceLanguage, 1, CadGroupingDecisionSource.FallbackSingle, false, null, null);
        }

        var memberIds = members.Select(member => member.Unit.Id).ToHashSet();
        var confidence = edges.Where(edge => memberIds.Contains(edge.FromUnitId) && memberIds.Contains(edge.ToUnitId)).Select(edge => edge.Score).DefaultIfEmpty(0).Min();
        return CreateGroup(workspace, members, sourceLanguage, confidence, CadGroupingDecisionSource.Automatic, true, null, null);
    }

    /// <summary>
    /// Members are sorted for reading before composing protected content and hashing. The ID
    /// depends on drawing identity, decision source and ordered member IDs, so the same members
    /// under a different decision source get a different ID.
    /// </summary>
    private static CadTranslationGroup CreateGroup(Workspace workspace, IReadOnlyList<GroupingNode> members, string sourceLanguage, double confidence, CadGroupingDecisionSource decisionSource, bool autoAccepted, string? overrideId, string? overrideReason)
    {
        var orderedMembers = SortForReading(members);
        var protectedComposition = ProtectedContentComposer.Compose(orderedMembers.Select(member => (member.Unit, member.Source)).ToArray(), sourceLanguage);
        var identity = new StringBuilder();
        AppendIdentity(identity, workspace.DrawingIdentity);
        AppendIdentity(identity, decisionSource.ToString());
        foreach (var member in orderedMembers)
        {
            AppendIdentity(identity, member.Unit.Id.Value);
        }

        var groupId = "group_" + Sha256(identity.ToString())[..24];
        return new CadTranslationGroup(groupId, Array.AsReadOnly(orderedMembers.Select(member => member.Unit.Id).ToArray()), Array.AsReadOnly(orderedMembers.Select(member => member.Source.Id).ToArray()), protectedComposition, confidence, decisionSource, autoAccepted, overrideId, overrideReason);
    }

    /// <summary>
    /// All checks run even after a block, so the reasons list every failure. The five weights in
    /// the score sum to 1. An edge is accepted only when nothing hard-blocks it and its score
    /// reaches the policy threshold.
    /// </summary>
    private static CadGroupingEdgeEvidence EvaluateEdge(GroupingNode previous, GroupingNode next, CadGroupingPolicy policy)
    {
        var reasons = new List<string>();
        var hardBlock = false;
        if (!string.Equals(previous.Source.Space, next.Source.Space, StringComparison.OrdinalIgnoreCase))
        {
            reasons.Add("block.space_mismatch");
            hardBlock = true;
        }

        if (!string.Equals(previous.Source.LayoutName, next.Source.LayoutName, StringComparison.OrdinalIgnoreCase))
        {
            reasons.Add("block.layout_mismatch");
            hardBlock = true;
        }

        if (!AutoSupportedTypes.Contains(previous.Source.ObjectType) || !AutoSupportedTypes.Contains(next.Source.ObjectType))
        {
            reasons.Add("block.object_type_unsupported");
            hardBlock = true;
        }

        if (!string.Equals(previous.Source.ObjectType, next.Source.ObjectType, StringComparison.OrdinalIgnoreCase))
        {
            reasons.Add("block.object_type_mismatch");
            hardBlock = true;
        }

        if (!string.Equals(previous.Source.OwnerHandle, next.Source.OwnerHandle, StringComparison.OrdinalIgnoreCase))
        {
            reasons.Add("block.owner_mismatch");
            hardBlock = true;
        }

        if (!string.Equals(previous.Source.LayerName, next.Source.LayerName, StringComparison.OrdinalIgnoreCase))
        {
            reasons.Add("block.layer_mismatch");
            hardBlock = true;
        }

        // Text that ends a sentence on the previous unit stops the merge regardless of geometry.
        if (EndsWithHardBoundary(previous.Unit.SourceText))
        {
            reasons.Add("block.hard_text_boundary");
            hardBlock = true;
        }

        // Heights are floored at 1e-4 so the ratios below never divide by zero. Example: heights
        // 2.5 and 3.0 give a ratio of 0.833 and pass; 2.0 and 3.0 give 0.667 and block.
        var previousHeight = Math.Max(previous.Source.Style.Height, 1e-4);
        var nextHeight = Math.Max(next.Source.Style.Height, 1e-4);
        var heightBase = Math.Max(previousHeight, nextHeight);
        var heightRatio = Math.Min(previousHeight, nextHeight) / heightBase;
        if (heightRatio < 0.8)
        {
            reasons.Add("block.height_ratio");
            hardBlock = true;
        }
        else
        {
            reasons.Add("evidence.height_compatible");
        }

        var rotationDelta = AngleDistance(previous.Source.Rotation, next.Source.Rotation);
        // Three degrees is about 0.0524 radians.
        var rotationLimit = DegreesToRadians(3);
        if (rotationDelta > rotationLimit)
        {
            reasons.Add("block.rotation_delta");
            hardBlock = true;
        }
        else
        {
            reasons.Add("evidence.rotation_compatible");
        }

        // The axes come from the previous unit's rotation. The normal is the baseline turned 90
        // degrees, so a projection onto it measures distance across lines. Example: rotation 0,
        // height 2.5, centre Y values 10 and 9 give an offset of 1/2.5 = 0.4, which is allowed.
        var baseline = new CadVector3(Math.Cos(previous.Source.Rotation), Math.Sin(previous.Source.Rotation), 0);
        var normal = new CadVector3(-baseline.Y, baseline.X, 0);
        var previousCenter = Center(previous.Source.Bounds);
        var nextCenter = Center(next.Source.Bounds);
        var baselineOffset = Math.Abs(Project(nextCenter, normal) - Project(previousCenter, normal)) / heightBase;
        if (baselineOffset > 0.5)
        {
            reasons.Add("block.local_baseline_delta");
            hardBlock = true;
        }
        else
        {
            reasons.Add("evidence.same_local_line");
        }

        var previousProjection = ProjectBounds(previous.Source.Bounds, baseline);
        var nextProjection = ProjectBounds(next.Source.Bounds, baseline);
        // Measures the gap along the baseline from the end of the previous unit to the start of
        // the next, in units of the larger height. Values from -0.25 (slight overlap) to 1.5 are
        // allowed. Example: previous max X 20, next min X 20.5 and height 2 give 0.25.
        var gapRatio = (nextProjection.Min - previousProjection.Max) / heightBase;
        if (gapRatio is < -0.25 or > 1.5)
        {
            reasons.Add("block.projection_gap");
            hardBlock = true;
        }
        else
        {
            reasons.Add("evidence.projection_gap");
        }

        // Each sub-score falls linearly from 1 at the ideal value to 0 at its limit. The gap ideal
        // is 0.25, so the allowed extremes -0.25 and 1.5 score about 0.714 and 0.286.
        var rotationScore = 1 - Math.Min(rotationDelta / rotationLimit, 1);
        var baselineScore = 1 - Math.Min(baselineOffset / 0.5, 1);
        var gapScore = 1 - Math.Min(Math.Abs(gapRatio - 0.25) / 1.75, 1);
        // Any mismatch in type, owner or layer already hard-blocks, so for an edge that can be
        // accepted this is always 1.
        var styleScore = string.Equals(previous.Source.ObjectType, next.Source.ObjectType, StringComparison.OrdinalIgnoreCase)
            && string.Equals(previous.Source.OwnerHandle, next.Source.OwnerHandle, StringComparison.OrdinalIgnoreCase)
            && string.Equals(previous.Source.LayerName, next.Source.LayerName, StringComparison.OrdinalIgnoreCase)
            ? 1
            : 0;
        // Example: a perfect pair scores 1. The same pair with a baseline offset of 0.4 has a
        // baseline score of 0.2 and totals 0.20+0.15+0.05+0.25+0.15 = 0.80, which is below the
        // default 0.9.
        var score = Math.Clamp(heightRatio * 0.20 + rotationScore * 0.15 + baselineScore * 0.25 + gapScore * 0.25 + styleScore * 0.15, 0, 1);
        var accepted = !hardBlock && score >= policy.AutoMergeThreshold;
        // The policy reason is added only when geometry alone did not block, so each rejected edge
        // gets at least one block reason.
        if (!hardBlock && !accepted)
        {
            reasons.Add("block.confidence_below_policy");
        }

        return new CadGroupingEdgeEvidence(previous.Unit.Id, next.Unit.Id, score, accepted, new ReadOnlyCollection<string>(reasons));
    }

    /// <summary>
    /// The first node's rotation defines the frame. Nodes are read from the highest projection on
    /// the normal down, then along the baseline, with ObjectHandle ignoring case as the last
    /// tie-break. Lists of zero or one node are returned unchanged.
    /// </summary>
    private static IReadOnlyList<GroupingNode> SortForReading(IReadOnlyList<GroupingNode> nodes)
    {
        if (nodes.Count <= 1)
        {
            return nodes;
        }

        var rotation = nodes[0].Source.Rotation;
        var baseline = new CadVector3(Math.Cos(rotation), Math.Sin(rotation), 0);
        var normal = new CadVector3(-baseline.Y, baseline.X, 0);
        return nodes
            .OrderByDescending(node => Project(Center(node.Source.Bounds), normal))
            .ThenBy(node => Project(Center(node.Source.Bounds), baseline))
            .ThenBy(node => node.Source.ObjectHandle, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Units are bucketed by upper-cased space and layout, so case differences share a bucket.
    /// Buckets are ordered ordinally, and each bucket is then sorted for reading.
    /// </summary>
    private static IReadOnlyList<GroupingNode> OrderForAnalysis(IReadOnlyList<GroupingNode> nodes) => nodes
        .GroupBy(node => new LayoutScopeKey(node.Source.Space.ToUpperInvariant(), node.Source.LayoutName.ToUpperInvariant()))
        .OrderBy(group => group.Key.Space, StringComparer.Ordinal)
        .ThenBy(group => group.Key.Layout, StringComparer.Ordinal)
        .SelectMany(group => SortForReading(group.ToArray()))
        .ToArray();

    private static CadVector3 Center(CadBounds3 bounds) => new((bounds.Min.X + bounds.Max.X) / 2, (bounds.Min.Y + bounds.Max.Y) / 2, (bounds.Min.Z + bounds.Max.Z) / 2);

    /// <summary>
    /// All callers pass axes with Z = 0, so the four corners cover every X/Y combination of the
    /// box. Their min and max are the exact extent of its footprint along the axis.
    /// </summary>
    private static (double Min, double Max) ProjectBounds(CadBounds3 bounds, CadVector3 axis)
    {
        var projections = new[]
        {
            Project(bounds.Min, axis),
            Project(new CadVector3(bounds.Min.X, bounds.Max.Y, bounds.Min.Z), axis),
            Project(new CadVector3(bounds.Max.X, bounds.Min.Y, bounds.Max.Z), axis),
            Project(bounds.Max, axis),
        };
        return (projections.Min(), projections.Max());
    }

    private static double Project(CadVector3 point, CadVector3 axis) => point.X * axis.X + point.Y * axis.Y + point.Z * axis.Z;

    /// <summary>
    /// Returns the smaller angle between two rotations, in [0, π] radians. Example: 6.2 and 0.05
    /// differ by 6.15, so the result is 2π − 6.15 ≈ 0.133.
    /// </summary>
    private static double AngleDistance(double first, double second)
    {
        const double circle = Math.PI * 2;
        var delta = Math.Abs((first - second) % circle);
        return Math.Min(delta, circle - delta);
    }

    /// <summary>
    /// Trailing whitespace is ignored. Both ASCII and full-width sentence endings count, and empty
    /// or whitespace-only text never counts as a boundary.
    /// </summary>
    private static bool EndsWithHardBoundary(string text)
    {
        var trimmed = text.TrimEnd();
        return trimmed.Length > 0 && ".!?。！？".IndexOf(trimmed[^1]) >= 0;
    }

    private static double DegreesToRadians(double degrees) => degrees * Math.PI / 180;

    /// <summary>
    /// Each group's centre is the plain average of its members' bounds centres; every member ID is
    /// present because groups are built only from scope nodes.
    /// </summary>
    private static double GroupCenterX(CadTranslationGroup group, IReadOnlyDictionary<UnitId, GroupingNode> nodes) => group.MemberUnitIds.Average(unitId => Center(nodes[unitId].Source.Bounds).X);
    private static double GroupCenterY(CadTranslationGroup group, IReadOnlyDictionary<UnitId, GroupingNode> nodes) => group.MemberUnitIds.Average(unitId => Center(nodes[unitId].Source.Bounds).Y);
    /// <summary>
    /// The length prefix keeps field boundaries unambiguous: "ab","c" gives "2:ab1:c" while
    /// "a","bc" gives "1:a2:bc".
    /// </summary>
    private static void AppendIdentity(StringBuilder builder, string value) => builder.Append(value.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(value);
    /// <summary>
    /// Produces 64 lowercase hex characters, which the callers truncate.
    /// </summary>
    private static string Sha256(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    private sealed record GroupingNode(TranslationUnit Unit, CadSourceSnapshot Source);
    /// <summary>
    /// Record equality on the upper-cased strings is what makes the layout grouping ignore case.
    /// </summary>
    private sealed record LayoutScopeKey(string Space, string Layout);
}
