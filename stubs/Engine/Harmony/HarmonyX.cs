// Stand-in for the members only HarmonyX has (PatchAll(Type), UnpatchSelf, Patches.ILManipulators), handing on to
// Lib.Harmony: patching and unpatching are Lib.Harmony's own.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        static readonly ReadOnlyCollection<Patch> NoPatches = new ReadOnlyCollection<Patch>(new Patch[0]);

        /// <summary>Lib.Harmony has no IL manipulators, so there are never any.</summary>
        extension(Patches patches)
        {
            public ReadOnlyCollection<Patch> ILManipulators => NoPatches;
        }

        /// <summary>Removes the patches of this Harmony id only.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

        /// <summary>
        /// Patches every target named by the [HarmonyPatch] attributes of the type's own methods: each method-level
        /// [HarmonyPatch] is one target, completed by the class-level ones; a method without any takes the class-level
        /// target. The kind comes from [HarmonyPrefix]/[HarmonyPostfix]/[HarmonyTranspiler]/[HarmonyFinalizer] or the
        /// method's name.
        /// </summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            // Unlike HarmonyX's PatchAll(Type), this never calls the class's Prepare,
            // TargetMethod, TargetMethods or Cleanup methods, so only targets named in attributes
            // are patched. Reverse patches and IL manipulator methods are never applied: Kind
            // gives no kind for them, so they are skipped.
            var classInfos = type.GetCustomAttributes(true).OfType<HarmonyAttribute>().Select(a => a.info).ToList();
            var classTargets = type.GetCustomAttributes(typeof(HarmonyPatch), true).Length > 0;
            foreach (var method in AccessTools.GetDeclaredMethods(type))
            {
                var attributes = method.GetCustomAttributes(true);
                var kind = Kind(method, attributes);
                var targets = attributes.OfType<HarmonyPatch>().ToList();
                if (kind == null || (targets.Count == 0 && !classTargets)) continue;
                var shared = attributes.OfType<HarmonyAttribute>().Where(a => !(a is HarmonyPatch)).Select(a => a.info);
                var infos = targets.Count == 0
                    ? new[] { HarmonyMethod.Merge(classInfos.Concat(shared).ToList()) }
                    : targets.Select(t => HarmonyMethod.Merge(classInfos.Concat(shared).Concat(new[] { t.info }).ToList()));
                foreach (var info in infos)
                {
                    var original = Original(info)
                        ?? throw new ArgumentException($"Undefined target method for patch method {method.FullDescription()}: {info.declaringType?.FullName}.{info.methodName}");
                    var patch = new HarmonyMethod(method);
                    switch (kind.Value)
                    {
                        case HarmonyPatchType.Prefix: harmony.Patch(original, prefix: patch); break;
                        case HarmonyPatchType.Postfix: harmony.Patch(original, postfix: patch); break;
                        case HarmonyPatchType.Transpiler: harmony.Patch(original, transpiler: patch); break;
                        case HarmonyPatchType.Finalizer: harmony.Patch(original, finalizer: patch); break;
                    }
                }
            }
        }

        static HarmonyPatchType? Kind(MethodInfo method, object[] attributes)
        {
            if (attributes.OfType<HarmonyPrefix>().Any() || method.Name == "Prefix") return HarmonyPatchType.Prefix;
            if (attributes.OfType<HarmonyPostfix>().Any() || method.Name == "Postfix") return HarmonyPatchType.Postfix;
            if (attributes.OfType<HarmonyTranspiler>().Any() || method.Name == "Transpiler") return HarmonyPatchType.Transpiler;
            if (attributes.OfType<HarmonyFinalizer>().Any() || method.Name == "Finalizer") return HarmonyPatchType.Finalizer;
            return null;
        }

        // the method declared on the named type, as Harmony looks it up
        static MethodBase Original(HarmonyMethod info)
        {
            var type = info.declaringType;
            if (type == null) return null;
            switch (info.methodType ?? MethodType.Normal)
            {
                case MethodType.Normal:
                    return info.methodName == null ? null : AccessTools.DeclaredMethod(type, info.methodName, info.argumentTypes);
                case MethodType.Getter:
                    return AccessTools.DeclaredPropertyGetter(type, info.methodName);
                case MethodType.Setter:
                    return AccessTools.DeclaredPropertySetter(type, info.methodName);
                case MethodType.Constructor:
                    return AccessTools.DeclaredConstructor(type, info.argumentTypes);
                case MethodType.StaticConstructor:
                    return AccessTools.GetDeclaredConstructors(type).FirstOrDefault(c => c.IsStatic);
                case MethodType.Enumerator:
                    var outer = AccessTools.DeclaredMethod(type, info.methodName, info.argumentTypes);
                    return outer == null ? null : AccessTools.EnumeratorMoveNext(outer);
                default:
                    throw new NotSupportedException($"Method type {info.methodType} is not supported here");
            }
        }
    }
}
