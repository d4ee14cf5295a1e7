/*
 * Wraps an optional Epic Loot API that a caller-supplied lookup finds by type name, binding its
 * public static methods by name and parameter count and calling them by reflection. Each wrapper
 * gives a neutral result (null, false or 0) when its method was not bound or the call throws, and
 * keeps the message in LastError. The Can* properties let callers check which features bound
 * before using them. After its first failure, Total reads nothing more. Two plain data classes for
 * diablerie and inactivity results sit alongside.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace ZaltaVel.Logic
{
    /// <summary>
    /// Epic Loot by reflection. Every entry point is optional; a missing one only switches its feature off.
    /// </summary>
    public sealed class EpicLootBridge
    {
        /// <summary>
        /// Null when lookup is null, returns null or throws; every method field then stays null
        /// too.
        /// </summary>
        public readonly Type Api;
        /// <summary>
        /// Each is null when no public static method has that name and parameter count.
        /// </summary>
        readonly MethodInfo _add, _get, _total, _tooltip, _hasEndpoint;
        /// <summary>
        /// Set by a throwing Total call and never cleared, so CanRead stays false for this
        /// instance's lifetime.
        /// </summary>
        bool _readBroken;
        public string LastError { get; private set; }

        public EpicLootBridge(Func<string, Type> lookup, string typeName) {
            // A throwing lookup is caught, leaving Api null instead of failing construction.
            try { Api = lookup == null ? null : lookup(typeName); } catch (Exception e) { LastError = e.Message; }
            if (Api == null) return;
            _add = M("AddMagicEffect", 1);
            _get = M("GetMagicItemEffectDefinition", 1);
            _total = M("GetTotalPlayerActiveMagicEffectValue", 4);
            _tooltip = M("AddTooltipEditor", 2);
            _hasEndpoint = M("HasEndpoint", 1);
        }

        /// <summary>
        /// Matches on name and arity only, not parameter types, so among same-arity overloads the
        /// first one GetMethods returns wins.
        /// </summary>
        MethodInfo M(string name, int args) => Api.GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args);

        public bool Present => Api != null;
        public bool CanRegister => _add != null;
        public bool CanRead => _total != null && !_readBroken;
        public bool CanVerify => _get != null;
        public bool CanEditTooltips => _tooltip != null;
        /// <summary>
        /// Type of the tooltip method's second parameter, so a caller can build a delegate of
        /// exactly that type; null when not bound.
        /// </summary>
        public Type TooltipDelegateType => _tooltip?.GetParameters()[1].ParameterType;

        public bool HasEndpoint(string name) {
            // Without a HasEndpoint method, every endpoint is assumed present whenever the API
            // type was found.
            if (_hasEndpoint == null) return Present;
            // Only a boxed true counts; null or any other return gives false.
            try { return _hasEndpoint.Invoke(null, new object[] { name }) is bool b && b; }
            catch (Exception e) { LastError = Inner(e); return false; }
        }

        /// <summary>Returns what Epic Loot returned, as text, or null on failure.</summary>
        public string AddMagicEffect(string json) {
            if (_add == null) return null;
            // A null result becomes "" so that null stays reserved for failure.
            try { return Convert.ToString(_add.Invoke(null, new object[] { json }), CultureInfo.InvariantCulture) ?? ""; }
            catch (Exception e) { LastError = Inner(e); return null; }
        }

        public bool IsRegistered(string type) {
            if (_get == null) return false;
            // Any non-null definition counts as registered.
            try { return _get.Invoke(null, new object[] { type }) != null; }
            catch (Exception e) { LastError = Inner(e); return false; }
        }

        /// <summary>Per-player total. A failed call latches reading off for good.</summary>
        public float Total(object player, string type, float scale = 1f) {
            if (!CanRead || player == null) return 0f;
            try {
                // The fourth argument is always passed as null.
                object v = _total.Invoke(null, new object[] { player, type, scale, null });
                float f = v == null ? 0f : Convert.ToSingle(v, CultureInfo.InvariantCulture);
                // Non-finite totals are clamped, e.g. a returned NaN or infinity yields 0.
                return float.IsNaN(f) || float.IsInfinity(f) ? 0f : f;
            } catch (Exception e) { _readBroken = true; LastError = Inner(e); return 0f; }
        }

        public bool AddTooltipEditor(string id, Delegate editor) {
            if (_tooltip == null || editor == null) return false;
            try { _tooltip.Invoke(null, new object[] { id, editor }); return true; }
            catch (Exception e) { LastError = Inner(e); return false; }
        }

        /// <summary>
        /// Reflection wraps the target's exception in TargetInvocationException; unwrapping reports
        /// the API's own message.
        /// </summary>
        static string Inner(Exception e) => (e is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : e).Message;
    }

    /// <summary>
    /// Plain data for one diablerie result: both parties' ids and their generation and seat before
    /// and after.
    /// </summary>
    public sealed class DiablerieOutcome
    {
        public DiablerieKind Kind;
        public long DiableristId, VictimId;
        public int DiableristGenerationBefore, DiableristGenerationAfter, VictimGenerationBefore;
        public string DiableristSeatBefore, DiableristSeatAfter, VictimSeatBefore;
        public string DiableristBloodlineAfter;
        public long StainUntilUtc;
        public string SeatReturnedToElder;
    }

    /// <summary>
    /// Plain data for one player's demotion on a seat from one generation to another.
    /// </summary>
    public sealed class InactivityDemotion
    {
        public long PlayerId;
        public string SeatId;
        public int FromGeneration, ToGeneration;
    }
}
