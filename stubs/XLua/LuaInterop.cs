// Stand-in for xLua's C#/Lua bridge over MoonSharp's UserData: the `CS` namespace tables, calling a
// type to construct it, generic methods with their type arguments taken from the arguments, and Lua
// functions turned into C# delegates of any type (one delegate per function and type, so -= works).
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

                foreach (IGrouping<string, MethodInfo> generic in type.GetMethods().Where(m => m.IsGenericMethodDefinition).GroupBy(m => m.Name))
                {
                    if (!descriptor.HasMember(generic.Key))
                        descriptor.AddMember(generic.Key, new Member(generic.Key, generic.First().IsStatic,
                            (ctx, args) => CallGeneric(ctx.GetScript(), generic, args)));
                }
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
