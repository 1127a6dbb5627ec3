// Stand-in for xLua's C#/Lua bridge over MoonSharp's UserData: the `CS` namespace tables, calling a
// type to construct it, generic methods with their type arguments taken from the arguments, and Lua
// functions turned into C# delegates of any type (one delegate per function and type, so -= works),
// tables where C# takes an IEnumerator, and the public statics of a type's base classes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using Closure = MoonSharp.Interpreter.Closure;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;
using MoonSharp.Interpreter.Interop.BasicDescriptors;
using MoonSharp.Interpreter.Interop.RegistrationPolicies;

namespace XLua
{
    /// <summary>
    /// Converts Lua values to C# and widens what Lua can reach from C# types. When MoonSharp
    /// registers a type and a new standard descriptor is chosen, Policy extends it with four
    /// things: a function-to-delegate converter for each concrete delegate type among the type's
    /// public parameters, fields and properties, a __call that constructs, the base classes' public
    /// statics, and generic methods. ToClr is the shared conversion used by LuaTable.Get, by
    /// delegates built from Lua functions through CallFunction, and by TableEnumerator.Current. The
    /// weak table keeps one compiled delegate per closure and delegate type for as long as the
    /// closure lives.
    /// </summary>
    internal static class LuaInterop
    {
        private static readonly ConditionalWeakTable<Closure, Dictionary<Type, Delegate>> delegates =
            new ConditionalWeakTable<Closure, Dictionary<Type, Delegate>>();

        /// <summary>
        /// A table whose missing keys resolve to the type of that full name in any loaded assembly,
        /// or else to the namespace of that name.
        /// </summary>
        public static DynValue Namespace(Script script, string prefix)
        {
            var table = new Table(script) { MetaTable = new Table(script) };
            table.MetaTable["__index"] = DynValue.NewCallback((ctx, args) =>
            {
                string name = prefix + args[1].String;
                Type type = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(name, false)).FirstOrDefault(t => t != null);
                DynValue value = type != null ? UserData.CreateStatic(type) : Namespace(script, name + ".");
                args[0].Table.Set(args[1], value);
                return value;
            });
            return DynValue.NewTable(table);
        }

        public static object ToClr(DynValue value, Type type)
        {
            if (value.Type == DataType.Tuple)
                value = value.Tuple.Length > 0 ? value.Tuple[0] : DynValue.Nil;
            if (value.IsNil())
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (value.Type == DataType.Table && (type == typeof(LuaTable) || type == typeof(object)))
                return new LuaTable(value.Table);
            if (value.Type == DataType.Function && typeof(Delegate).IsAssignableFrom(type))
                return ToDelegate(value.Function, type);
            if (value.Type == DataType.Table && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                Type[] kv = type.GetGenericArguments();
                var dict = (IDictionary)Activator.CreateInstance(type);
                foreach (TablePair pair in value.Table.Pairs)
                    dict[ToClr(pair.Key, kv[0])] = ToClr(pair.Value, kv[1]);
                return dict;
            }
            return value.ToObject(type);
        }

        public static Delegate ToDelegate(Closure function, Type type)
        {
            Dictionary<Type, Delegate> made = delegates.GetOrCreateValue(function);
            if (made.TryGetValue(type, out Delegate existing))
                return existing;
            MethodInfo invoke = type.GetMethod("Invoke");
            ParameterExpression[] parameters = invoke.GetParameters()
                .Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression body = Expression.Call(typeof(LuaInterop).GetMethod(nameof(CallFunction)),
                Expression.Constant(function),
                Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))),
                Expression.Constant(invoke.ReturnType));
            if (invoke.ReturnType != typeof(void))
                body = Expression.Convert(body, invoke.ReturnType);
            Delegate created = Expression.Lambda(type, body, parameters).Compile();
            made[type] = created;
            return created;
        }

        /// <summary>
        /// A Lua function given for this delegate type becomes such a delegate.
        /// </summary>
        private static void Bridge(Type delegateType)
        {
            Script.GlobalOptions.CustomConverters.SetScriptToClrCustomConversion(DataType.Function, delegateType,
                v => ToDelegate(v.Function, delegateType));
        }

        public static object CallFunction(Closure function, object[] args, Type returnType)
        {
            DynValue result = function.Call(args);
            return returnType == typeof(void) ? null : ToClr(result, returnType);
        }

        /// <summary>
        /// MoonSharp's automatic registration, plus what xLua gives Lua beyond it: every delegate type in
        /// the type's members accepts Lua functions, calling the type constructs it, and generic methods
        /// are callable.
        /// </summary>
        public class Policy : IRegistrationPolicy
        {
            private readonly IRegistrationPolicy automatic = InteropRegistrationPolicy.Automatic;

            public bool AllowTypeAutoRegistration(Type type)
            {
                return automatic.AllowTypeAutoRegistration(type);
            }

            public IUserDataDescriptor HandleRegistration(IUserDataDescriptor newDescriptor, IUserDataDescriptor oldDescriptor)
            {
                IUserDataDescriptor chosen = automatic.HandleRegistration(newDescriptor, oldDescriptor);
                if (chosen != oldDescriptor && chosen is StandardUserDataDescriptor descriptor)
                    Extend(descriptor);
                return chosen;
            }

            private static void Extend(StandardUserDataDescriptor descriptor)
            {
                Type type = descriptor.Type;
                IEnumerable<Type> used = type.GetMethods().SelectMany(m => m.GetParameters().Select(p => p.ParameterType))
                    .Concat(type.GetFields().Select(f => f.FieldType))
                    .Concat(type.GetProperties().Select(p => p.PropertyType));
                foreach (Type delegateType in used.Where(t => typeof(Delegate).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters).Distinct())
                    Bridge(delegateType);

                if (descriptor.HasMember("__new") || type.IsValueType)
                    descriptor.AddMetaMember("__call", new Member("__call", false, (ctx, args) =>
                    {
                        DynValue[] rest = args.GetArray(1);
                        if (rest.Length == 0 && type.IsValueType)
                            return DynValue.FromObject(ctx.GetScript(), Activator.CreateInstance(type));
                        return ctx.Call(descriptor.FindMember("__new").GetValue(ctx.GetScript(), null), rest);
                    }));

                // The base classes' public statics (xLua's CS.<Type> finds them too, e.g. SingletonMonobehaviour<T>.GetInstance).
                var named = new HashSet<string>(descriptor.MemberNames);
                for (Type baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
                {
                    MemberInfo[] statics = baseType.GetMembers(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                        .Where(m => !named.Contains(m.Name)).ToArray();
                    foreach (MemberInfo inherited in statics)
                    {
                        if (inherited is MethodInfo method && !method.IsGenericMethodDefinition && !method.IsSpecialName && MethodMemberDescriptor.CheckMethodIsCompatible(method, false))
                            descriptor.AddMember(method.Name, new MethodMemberDescriptor(method));
                        else if (inherited is FieldInfo field)
                            descriptor.AddMember(field.Name, new FieldMemberDescriptor(field, InteropAccessMode.Default));
                    }
                    named.UnionWith(statics.Select(m => m.Name));
                }

                foreach (IGrouping<string, MethodInfo> generic in type.GetMethods().Where(m => m.IsGenericMethodDefinition).GroupBy(m => m.Name))
                {
                    if (!descriptor.HasMember(generic.Key))
                        descriptor.AddMember(generic.Key, new Member(generic.Key, generic.First().IsStatic,
                            (ctx, args) => CallGeneric(ctx.GetScript(), generic, args)));
                }
            }
        }

        /// <summary>
        /// A Lua table given where C# takes an IEnumerator, as xLua's interface bridge: MoveNext and Reset
        /// are called with the table as self, Current is read from it (also through its metatable).
        /// </summary>
        public class TableEnumerator : IEnumerator
        {
            private readonly Table table;

            public TableEnumerator(Table table)
            {
                this.table = table;
            }

            public object Current => ToClr(Index(table, "Current"), typeof(object));

            public bool MoveNext()
            {
                return table.OwnerScript.Call(Index(table, "MoveNext"), table).CastToBool();
            }

            public void Reset()
            {
                table.OwnerScript.Call(Index(table, "Reset"), table);
            }

            private static DynValue Index(Table table, string key)
            {
                DynValue value = table.Get(key);
                DynValue index = table.MetaTable?.Get("__index") ?? DynValue.Nil;
                if (!value.IsNil() || index.IsNil())
                    return value;
                return index.Type == DataType.Table ? Index(index.Table, key) : table.OwnerScript.Call(index, table, key);
            }
        }

        /// <summary>
        /// Each type argument is the run-time type of the argument whose parameter has that type.
        /// </summary>
        private static DynValue CallGeneric(Script script, IEnumerable<MethodInfo> methods, CallbackArguments args)
        {
            object self = null;
            DynValue[] values = args.GetArray();
            foreach (MethodInfo definition in methods)
            {
                int skip = definition.IsStatic ? 0 : 1;
                ParameterInfo[] parameters = definition.GetParameters();
                if (parameters.Length != values.Length - skip)
                    continue;
                if (skip == 1)
                    self = values[0].UserData.Object;
                object[] raw = values.Skip(skip).Select(v => v.ToObject()).ToArray();
                Type[] typeArguments = definition.GetGenericArguments()
                    .Select(g => raw[Array.FindIndex(parameters, p => p.ParameterType == g)].GetType()).ToArray();
                MethodInfo method = definition.MakeGenericMethod(typeArguments);
                object[] converted = method.GetParameters().Select((p, i) => ToClr(values[i + skip], p.ParameterType)).ToArray();
                return DynValue.FromObject(script, method.Invoke(self, converted));
            }
            throw new ScriptRuntimeException("no overload of generic method matches the arguments");
        }

        private class Member : IMemberDescriptor
        {
            private readonly Func<ScriptExecutionContext, CallbackArguments, DynValue> call;

            public Member(string name, bool isStatic, Func<ScriptExecutionContext, CallbackArguments, DynValue> call)
            {
                Name = name;
                IsStatic = isStatic;
                this.call = call;
            }

            public string Name { get; }
            public bool IsStatic { get; }
            public MemberDescriptorAccess MemberAccess => MemberDescriptorAccess.CanRead | MemberDescriptorAccess.CanExecute;

            public DynValue GetValue(Script script, object obj)
            {
                return DynValue.NewCallback(call, Name);
            }

            public void SetValue(Script script, object obj, DynValue value)
            {
                throw new ScriptRuntimeException("cannot assign to " + Name);
            }
        }
    }
}
