/*
 * Builds a style from an ordered list of styles, each guarded by an optional list of conditional
 * entries. Emit fills two parallel lists, _styles and _conditions, that share an index. EmitEnd
 * checks whether any condition is dynamic, merges what it can into StaticStyle, and gathers the
 * record and settings properties that bindings and criteria read. CompileDynamicAsync then, for
 * each record, merges every style whose conditions all match, using the fill-in merge so earlier
 * entries win.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
    /// <summary>
    /// Collects styles with their condition lists and compiles them once to a fixed style or to
    /// per-record evaluation. EmitEnd must be called once, after all Emit calls and before
    /// CompileDynamicAsync.
    /// </summary>
    public class MobileStyleCode
    {
        /// <summary>
        /// Set when a dynamic condition has IsPropertyRequired; only then do a property's own
        /// required criteria join the watched values.
        /// </summary>
        bool _isRequiredDynamic;
        bool _duringEmit = true;
        /// <summary>
        /// Entry i holds the conditions for style i in _styles, or null when that style has none.
        /// </summary>
        List<List<MobileConditionalStyle>> _conditions = new List<List<MobileConditionalStyle>>();
        List<MobileStyle> _styles = new List<MobileStyle>();
        MobileStyle.ConditionalEventSummary _conditionalEventSummary;
        /// <summary>
        /// Number of main styles at the front of both lists; each main insert goes at this index.
        /// Example: emitting main A, other B, then main C gives A, C, B.
        /// </summary>
        int _mainStylesCount;

        public bool IsStatic { get; set; }
        public MobileStyle StaticStyle { get; set; }

        public void Emit(MobileStyle style, List<MobileConditionalStyle> conditions, bool isMain)
        {
            if (!_duringEmit)
                throw new InvalidOperationException("Emit ended");
            if (isMain)
            {
                // Main styles go before all others, in emit order, so the fill-in merge gives them
                // priority.
                _conditions.Insert(_mainStylesCount, conditions);
                _styles.Insert(_mainStylesCount, style);
                _mainStylesCount++;
            }
            else
            {
                _conditions.Add(conditions);
                _styles.Add(style);
            }
        }

        public void Emit(MobileStyleCode code)
        {
            if (!_duringEmit)
                throw new InvalidOperationException("Emit ended");
            if (code.IsInputDynamic)
                IsInputDynamic = true;
            // The first _mainStylesCount entries of the child are re-emitted as main, so they stay
            // ahead of this code's other styles and keep their own order.
            for (int i = 0; i < code._styles.Count; i++)
                Emit(code._styles[i], code._conditions[i], i < code._mainStylesCount);
        }

        public void EmitEnd()
        {
            if (!_duringEmit)
                throw new InvalidOperationException("Emit ended");
            _duringEmit = false;
            IsStatic = true;

            for (int i = 0; i < _styles.Count; i++)
            {
                var conditions = _conditions[i];
                if (conditions != null)
                {
                    foreach (var c in conditions)
                    {
                        if (c.IsDynamicConditional)
                        {
                            if (c.IsPropertyRequired != null)
                                _isRequiredDynamic = true;
                            // A single dynamic condition anywhere makes the whole code dynamic.
                            IsStatic = false;
                        }
                    }
                }
            }

            // In the dynamic case, entries with any dynamic condition are skipped, so StaticStyle
            // holds only the part that cannot vary per record.
            var style = new MobileStyle();
            for (int i = 0; i < _styles.Count; i++)
            {
                var conditions = _conditions[i];
                // In the static case every style is merged, even those with only non-dynamic
                // conditions.
                if (!IsStatic && conditions != null)
                {
                    if (conditions.Any(cs => cs.IsDynamicConditional))
                        continue;
                }
                style.ApplyStyleNew(_styles[i]);
            }
            StaticStyle = style;
            // Computed once here; GetConditionalEventSummary(dip) and GetIsConditional start from
            // this cached value, which is null when nothing is watched.
            _conditionalEventSummary = GetConditionalEventSummary();
        }

        public bool IsInputDynamic { get; set; }

        public async Task<MobileStyle> CompileDynamicAsync(DataItem di, DataItemProperty dip)
        {
            if (_duringEmit)
                throw new InvalidOperationException("Emit not ended");
            if (IsStatic)
                return StaticStyle;
            // Without a record there is no waiting, but the conditions below are still evaluated
            // with a null record.
            if (di != null)
            {
                var ces = GetConditionalEventSummary(dip);
                if (ces != null)
                {
                    // Waits up to 10 seconds for pending calculations on watched properties so
                    // conditions see current values.
                    await ces.WaitForCalculationsAsync(di, TimeSpan.FromSeconds(10)).ConfigureAwait(false);
                }
            }
            // A new style on each call, so results for different records never share an instance.
            var ms = new MobileStyle();
            for (int i = 0; i < _styles.Count; i++)
            {
                // An entry with a null condition list always matches.
                bool isMatch = true;
                var conditions = _conditions[i];
                if (conditions != null)
                {
                    foreach (var c in conditions)
                    {
                        // All conditions of an entry must match; the first miss skips the entry.
                        if (!await c.IsMatchDynamicAsync(di, dip).ConfigureAwait(false))
                        {
                            isMatch = false;
                            break;
                        }
                    }
                }
                if (isMatch)
                    ms.ApplyStyleNew(_styles[i]);
            }
            return ms;
        }

        public MobileStyle.ConditionalEventSummary GetConditionalEventSummary(DataItemProperty dip)
        {
            var ces = _conditionalEventSummary;
            // A property's required criteria only add to watched values when some condition
            // depends on required state.
            if (_isRequiredDynamic)
            {
                // A null dip skips this step, leaving only the cached summary.
                if (dip?.Metadata.IsRequiredCriteria != null)
                {
                    // The cached summary is copied before it is extended, so the shared instance
                    // stays unchanged for other properties.
                    ces = new MobileStyle.ConditionalEventSummary(ces);
                    ces.AppendCriteriaInfo(dip.Metadata.IsRequiredCriteria);
                }
            }
            if (ces != null && !ces.IsEmpty)
                return ces;
            return null;
        }

        /// <summary>
        /// Returns true when required criteria would be added or the cached summary is non-empty,
        /// without building the extended copy.
        /// </summary>
        public bool GetIsConditional(DataItemProperty dip)
        {
            var ces = _conditionalEventSummary;
            if (_isRequiredDynamic)
                if (dip?.Metadata.IsRequiredCriteria != null)
                    return true;
            if (ces != null && !ces.IsEmpty)
                return true;
            return false;
        }

        /// <summary>
        /// Gathers every entry's bound property names and criteria properties; returns null when
        /// nothing is watched, so callers can skip waiting and subscribing.
        /// </summary>
        public MobileStyle.ConditionalEventSummary GetConditionalEventSummary()
        {
            var ces = new MobileStyle.ConditionalEventSummary();
            for (int i = 0; i < _styles.Count; i++)
            {
                ces.AppendBindingInfo(_styles[i]);
                var conditions = _conditions[i];
                if (conditions != null)
                {
                    foreach (var c in conditions)
                    {
                        // The null-conditional access lets a null entry in a condition list pass
                        // without error.
                        var criteria = c?.Criteria;
                        if (criteria != null)
                            ces.AppendCriteriaInfo(criteria);
                    }
                }
            }
            if (!ces.IsEmpty)
                return ces;
            return null;
        }
    }
}
