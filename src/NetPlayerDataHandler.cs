using System;
using System.Collections.Generic;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using BelviFen.Serialization;
using BelviFen.Replay;
using BelviFen.NetDebug;
using Sirenix.Utilities;
using UnityEngine;

namespace BelviFen
{
    public struct NetDataType
    {
        /// <summary>
        /// Id 0 is the invalid id; registered types get ids from 1 upward.
        /// </summary>
        public readonly byte id;
        public Type type => NetDataTypeManager.GetType(id);

        public bool isValid => id != NetDataTypeManager.INVALID_ID;

        public NetDataType(byte id)
        {
            this.id = id;
        }

        public static NetDataType GetType<T>() where T : struct, INetworkData
        {
            return new NetDataType(NetDataTypeManager.GetId<T>());
        }

        /// <summary>
        /// Prepares the network data system for usage of type @T.
        /// </summary>
        public static void RegisterType<T>() where T : struct, INetworkData
        {
            NetDataTypeManager.RegisterType<T>();
        }
    }

    static class NetDataTypeManager
    {
        // Static generic id for type
        private static class StaticId<T> where T : struct, INetworkData
        {
            public static byte id;
        }
        
        private static Dictionary<Type, byte> _typeToIds;
        private static List<Type> _types;

        public const byte INVALID_ID = 0;

        public static byte GetId<T>() where T : struct, INetworkData
        {
            // The id is looked up once and then kept in the static field for each generic type;
            // the lookup throws if T was never registered.
            if (StaticId<T>.id == INVALID_ID)
            {
                StaticId<T>.id = _typeToIds[typeof(T)];
                NetDataWrapperFactory.RegisterType<T>(new NetDataType(StaticId<T>.id));
            }

            return StaticId<T>.id;
        }

        public static Type GetType(ushort id)
        {
            // Ids start at 1 and list positions at 0, so the id is shifted by one.
            return _types[id - 1];
        }

        public static void RegisterType<T>() where T : struct, INetworkData
        {
            var type = typeof(T);
            
            if (_typeToIds.TryGetValue(type, out var id) == false)
            {
                // New ids follow the ones already assigned. A byte cast past 255 wraps around.
                byte newId = (byte)(_types.Count + 1);
                _types.Add(type);
                _typeToIds[type] = newId;
                id = newId;
            }

            if (StaticId<T>.id == INVALID_ID)
            {
                StaticId<T>.id = id;
                NetDataWrapperFactory.RegisterType<T>(new NetDataType(StaticId<T>.id));
            }
        }


        /// <summary>
        /// Runs before scene load so that ids exist before any message or command is used.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void InitializeNetDataTypes()
        {
            if (_typeToIds != null) return; // If this function has returned part way through(unreported exceptions, etc..) types will be added twice; We don't want that
            
            _typeToIds = new Dictionary<Type, byte>();
            _types = new List<Type>();

            Type targetInterface = typeof(INetworkData);
            List<Type> netDataTypes = new List<Type>();
            
            // This is pretty slow for large assemblies like the main one =(, but it's only run at startup so it's okay
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach(var currentAssembly in assemblies)
            {
                foreach (var type in currentAssembly.GetTypes())
                {
                    if (targetInterface.IsAssignableFrom(type) && type.IsValueType)
                    {
                        netDataTypes.Add(type);
                    }
                }
            }
            // Sort datatypes so they are always in the same order
            netDataTypes.Sort((x,y) => x.AssemblyQualifiedName.CompareTo(y.AssemblyQualifiedName));
            
            // Because we need a unique byte ID to identify the types, we index them like this
            // Of course, in total we can only register 255(0 being invalid id) message & command types 
            var index = (byte)1;
            foreach (var type in netDataTypes)
            {
                if (type.IsGenericTypeDefinition || Attribute.GetCustomAttribute(type, typeof(DoNotAutoRegister)) != null) continue;

                // Stops at id 255 rather than wrapping to 0, which is the invalid id; types after
                // that point get no id.
                if (index == 255)
                {
                    NetLog.LogError("Too many network messages and commands, byte isn't big enough!");
                    return;
                }
                
                _typeToIds[type] = index++;
                _types.Add(type);
            }

            List<Tuple<Type, System.Reflection.MethodInfo>> manualRegisters = new List<Tuple<Type, System.Reflection.MethodInfo>>();
            foreach (var currentAssembly in assemblies)
            {
                foreach (var assemblyType in currentAssembly.GetTypes())
                {
                    try
                    {
                        if (assemblyType.IsAbstract || assemblyType.ContainsGenericParameters ||
                            Attribute.GetCustomAttribute(assemblyType, typeof(DoNotAutoRegister)) != null) continue;
                        
                        // Check for registration method
                        ManualNetTypeRegistration registration =
                            (ManualNetTypeRegistration)Attribute.GetCustomAttribute(assemblyType,
                                typeof(ManualNetTypeRegistration));

                        if (registration != null)
                        {
                            System.Reflection.MethodInfo info =
                                assemblyType.GetMethod(registration.methodName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.FlattenHierarchy);
                            
                            manualRegisters.Add(new Tuple<Type, System.Reflection.MethodInfo>(assemblyType, info));
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError(e.Message);
                    }
                }
            }
            
            // Sort these too
            manualRegisters.Sort((x,y) => x.Item1.AssemblyQualifiedName.CompareTo(y.Item1.AssemblyQualifiedName));
            // Call methods in order
            object[] parameters = new object[0];
            foreach (var registration in manualRegisters)
            {
                // Invoked as a static method with no arguments; the named method must have that
                // shape.
                registration.Item2.Invoke(null, parameters);
            }
        }
        
        #region Safety Checks

        [Conditional("ENABLE_GG_SAFETY_CHKS")]
        static void VerifyHasRegistered(Type type)
        {
            if (!_typeToIds.ContainsKey(type))
            {
                throw new ArgumentException("Type " + GGUtil.TypeUtil.GetFriendlyTypeName(type) + " has not been registered with NetDataTypeManager!");
            }
        }
        #endregion
    }

    /// <summary>
    /// Tells the network system to not register this network type automatically. If you don't call RegisterType<>() on
    /// this type before using it in the network system, it *will* produce critical errors!
    /// </summary>
    /// <remarks>
    /// Network system auto registers all network types that are structs and implement INetworkData during startup, use
    /// this to prevent that
    /// </remarks>
    [AttributeUsage(AttributeTargets.Struct)]
    public class DoNotAutoRegister : Attribute { }

    /// <summary>
    /// Manually registers a network type rather than having all types auto registered. This is useful for types that are
    /// generic. Note that only a single static function is allowed to be a manual registration handler(for now); As all manually
    /// registered types are registered in order.
    /// </summary>
    /// <example>
    /// Example usage:
    ///   [ManualNetTypeRegistration("Register")]
    ///   class NetTypeRegistration
    ///   {
    ///     // This is called automatically during the network registration phase(where all network types are registered during startup)
    ///     public static void Register()
    ///     {
    ///       NetDataType.RegisterType<NetType<bool>>();
    ///     }
    ///   }
    /// where NetType<T> is a struct marked with [DoNotAutoRegister].
    /// </example>
    [AttributeUsage(AttributeTargets.Class)]
    public class ManualNetTypeRegistration : Attribute
    {
        public string methodName;

        public ManualNetTypeRegistration(string methodName)
        {
            this.methodName = methodName;
        }
    }
}
