/*
 * Compiles a MobileStyle, with its base styles and matching conditional styles, into
 * MobileStyleCode. Each processor keeps up to two compiled results, one for input and one for
 * non-input. PrepareMerge joins the results of several already-prepared processors. GetWithBase
 * merges a style with a named theme style and caches that merge by base name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evdanex.AppStudio.Runtime;

namespace Evdanex.AppStudio.Model
{
    public class MobileStyleProcessor
    {
        /// <summary>
        /// Compiled results for non-input and input use; each is null until prepared, and both may
        /// hold the same instance.
        /// </summary>
        MobileStyleCode _style;
        MobileStyleCode _styleForInput;
        Dictionary<String, MobileStyle> _cacheWithBase = null;

        public bool IsPrepared { get { return _style != null && _styleForInput != null; } }

        /// <summary>
        /// Returns the cached code for the requested mode if there is one; otherwise
        /// PrepareInternal fills styleCode directly, and the static block it returns is appended
        /// after that before EmitEnd.
        /// </summary>
        public MobileStyleCode Prepare(MobileStyle style, MobileHost mh, Boolean isInput)
        {
            MobileStyleCode styleCode = isInput ? _styleForInput : _style;

            if (styleCode != null)
                return styleCode;

            styleCode = new MobileStyleCode();
            MobileStyleCode styleCodeStatic = PrepareInternal(style, mh, isInput, styleCode);
            styleCode.Emit(styleCodeStatic);
            styleCode.EmitEnd();

            // With no host, or in design mode, nothing is cached and every call compiles again.
            if (IsCacheAllowed(mh))
                SetCache(styleCode, isInput);

            return styleCode;
        }

        static bool IsCacheAllowed(MobileHost mh)
        {
            return mh != null && !mh.IsDesigned && !mh.IsDesigner;
        }

        /// <summary>
        /// Example: when IsInputDynamic is false, a non-input call fills both slots; when it is
        /// true, the call fills only the slot for its own mode.
        /// </summary>
        void SetCache(MobileStyleCode styleCode, bool isInput)
        {
            if (styleCode.IsInputDynamic == false || isInput)
                _styleForInput = styleCode;

            if (styleCode.IsInputDynamic == false || isInput == false)
                _style = styleCode;
        }

        /// <summary>
        /// Returns unchanged unless this processor is unprepared and every source holds both
        /// results; an empty array passes All and yields empty code.
        /// </summary>
        public void PrepareMerge(MobileStyle[] styles)
        {
            if (IsPrepared || !styles.All(s => s.Processor.IsPrepared))
                return;

            PrepareMerge(styles, false);
            PrepareMerge(styles, true);
        }

        void PrepareMerge(MobileStyle[] styles, bool isInput)
        {
            MobileStyleCode styleCode = isInput ? _styleForInput : _style;

            if (styleCode != null)
                return;

            styleCode = new MobileStyleCode();

            // Walks backwards, so the last style's code is emitted first.
            for (int i = styles.Length - 1; i >= 0; i--)
            {
                MobileStyleProcessor sp = styles[i].Processor;
                MobileStyleCode styleCodeS = isInput ? sp._styleForInput : sp._style;
                styleCode.Emit(styleCodeS);
            }

            styleCode.EmitEnd();

            SetCache(styleCode, isInput);
        }

        /// <summary>
        /// Walks style and its base chain through GetBaseStyle and visits conditional styles from
        /// last to first. Each match is compiled recursively with the dynamic conditions collected
        /// so far. Only the first style of a chain emits into styleCode, with the flag true.
        /// </summary>
        static MobileStyleCode PrepareInternal(MobileStyle style, MobileHost mh, Boolean isInput, MobileStyleCode styleCode, List<MobileConditionalStyle> parentConditions = null)
        {
            MobileStyleCode styleCodeStatic = new MobileStyleCode();
            var isStaticInput = false;

            while (style != null)
            {
                if (style.ConditionalStyles != null)
                    for (int i = style.ConditionalStyles.Count - 1; i >= 0; i--)
                    {
                        MobileConditionalStyle cond = style.ConditionalStyles[i];

                        if (cond.IsMatchStaticPermission(mh))
                        {
                            // Any permitted condition that has an IsInput value marks the code as
                            // input-dependent, even when it does not match the current mode.
                            if (cond.IsInput != null)
                                styleCode.IsInputDynamic = true;

                            if (cond.IsMatchStaticInput(isInput))
                            {
                                var effectiveConditions = parentConditions;

                                if (cond.IsDynamicConditional)
                                {
                                    effectiveConditions = new List<MobileConditionalStyle>();

                                    if (parentConditions != null)
                                        effectiveConditions.AddRange(parentConditions);

                                    effectiveConditions.Add(cond);
                                }

                                MobileStyleCode styleCodeCondStatic = PrepareInternal(cond.Style, mh, isInput, styleCode, effectiveConditions);

                                // IsInputDynamic are stored in the process (isInput+cond.StyleCode static or dynamic), NEVER in whole styleCodeStatic
                                styleCodeStatic.Emit(styleCodeCondStatic);
                            }
                        }
                    }

                if (isStaticInput)
                {
                    styleCodeStatic.Emit(style, parentConditions, false);
                }
                else
                {
                    styleCode.Emit(style, parentConditions, true);
                    isStaticInput = true;
                }

                style = style.GetBaseStyle(mh);
            }

            return styleCodeStatic;
        }

        public MobileStyle GetWithBase(
            MobileStyle style,
            MobileHost mh,
            String baseStyleName)
        {
            // Merges only when a host and a base name are given and the style names no base of its
            // own; otherwise style is returned unchanged.
            if (mh != null && baseStyleName != null && String.IsNullOrEmpty(style.BasedOn))
            {
                var cache = _cacheWithBase;

                if (cache != null)
                    lock (cache)
                    {
                        MobileStyle baseStyle;
                        // A hit returns the merge stored under that base name without looking at
                        // the style argument.
                        if (cache.TryGetValue(baseStyleName, out baseStyle))
                            return baseStyle;
                    }

                style = MobileStyle.Merge(new MobileStyle[] { mh.CurrentTheme.Styles[baseStyleName], style });

                if (IsCacheAllowed(mh))
                {
                    if (cache == null)
                        cache = new Dictionary<String, MobileStyle>();

                    lock (cache)
                        cache[baseStyleName] = style;

                    if (_cacheWithBase == null)
                        _cacheWithBase = cache;
                }
            }

            return style;
        }
    }
}
