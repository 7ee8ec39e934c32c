// Stand-in for RAGE Plugin Hook's Rage.Native.NativeFunction. No game runs here, so a native call
// does nothing but print itself, the first time it is seen with those arguments, as
// "[Native] NAME(args)". Natives whose result the caller waits on answer as a loaded game would:
// HAS_*_LOADED is true, GET_HASH_KEY gives the name's hash and CREATE_OBJECT a new handle; every
// other native answers the default of the type the caller asked for.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Rage.Native
{
    public static class NativeFunction
    {
        private static readonly dynamic _natives = new NativeCaller();

        public static dynamic Natives { get { return _natives; } }
    }

    internal sealed class NativeCaller : DynamicObject
    {
        private readonly HashSet<string> _seen = new HashSet<string>();
        private int _lastObjectHandle = 0x4000;

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            string line = "[Native] " + binder.Name + "(" + string.Join(", ", args.Select(Format)) + ")";
            lock (_seen)
            {
                if (_seen.Add(line)) Console.WriteLine(line);
            }

            Type type = ResultType(binder);
            if (binder.Name.StartsWith("HAS_") && binder.Name.EndsWith("_LOADED")) result = true;
            else if (binder.Name == "GET_HASH_KEY") result = Hash(Convert.ToString(args[0]));
            else if (binder.Name == "CREATE_OBJECT") result = System.Threading.Interlocked.Increment(ref _lastObjectHandle);
            else result = type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
            if (result != null && type != typeof(void) && type != typeof(object)) result = Convert.ChangeType(result, type);
            return true;
        }

        // The runtime binder's type-arguments property, looked up once rather than on every call.
        private static PropertyInfo _typeArguments;

        // The type named by the caller, as in GET_HASH_KEY<int>(...); void when none was named.
        private static Type ResultType(InvokeMemberBinder binder)
        {
            if (_typeArguments == null)
            {
                _typeArguments = binder.GetType().GetInterfaces().Concat(new[] { binder.GetType() })
                    .SelectMany(face => face.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    .FirstOrDefault(x => x.Name.EndsWith("TypeArguments"));
                if (_typeArguments == null) return typeof(void);
            }
            IList<Type> types = _typeArguments.GetValue(binder, null) as IList<Type>;
            return types != null && types.Count > 0 ? types[0] : typeof(void);
        }

        // The game's one-at-a-time hash of the lower-case name.
        private static int Hash(string text)
        {
            uint h = 0;
            foreach (byte b in Encoding.UTF8.GetBytes((text ?? "").ToLowerInvariant()))
            {
                h += b;
                h += h << 10;
                h ^= h >> 6;
            }
            h += h << 3;
            h ^= h >> 11;
            h += h << 15;
            return unchecked((int)h);
        }

        private static string Format(object arg)
        {
            if (arg == null) return "null";
            if (arg is string) return "\"" + arg + "\"";
            if (arg is float || arg is double) return Convert.ToDouble(arg).ToString("0.##", CultureInfo.InvariantCulture);
            return Convert.ToString(arg, CultureInfo.InvariantCulture);
        }
    }
}
