/*
 * Builds, at run time, a class that implements interface T on top of SyncProxyBase, so callers of
 * T reach the channel synchronously. Each emitted method packs its arguments into an object array
 * and forwards them, with its own name, to SyncCallAsyncProxy. It then converts the returned
 * object to the declared return type. CreateSyncedChannel emits the type on first use, creates an
 * instance and attaches the constructor's channel.
 */
namespace solbeBex.Client.Communication
{
    using System;
    using System.Linq;
    using System.ServiceModel;
    using System.Reflection;
    using System.Reflection.Emit;

    public sealed class SyncedChannelFactory<T> where T : class
    {
        public SyncedChannelFactory(IClientChannel asyncProxy)
        {
            if (asyncProxy == null)
                throw new ArgumentNullException("asyncProxy");

            // The emitted class adds T as an implemented interface, which needs T to be an
            // interface.
            if (typeof(T).IsInterface == false)
                throw new ArgumentException("T must be interface", "T");

            this.asyncProxy = asyncProxy;
            this.asyncProxyType = asyncProxy.GetType();
        }

        public T CreateSyncedChannel()
        {
            // The proxy type depends only on T, so it is emitted once and then reused.
            if (proxyType == null)
            {
                //create typebuilder
                var typeBuilder = CreateTypeBuilder();

                var interfaceType = typeof(T);
                GenerateMethods(interfaceType, typeBuilder);

                // The emitted class declares no constructor, so it gets a default one, which the
                // next step looks up with no parameters.
                proxyType = typeBuilder.CreateType();
            }

            //create instance
            var syncedProxy = (T)proxyType.GetConstructor(Type.EmptyTypes).Invoke(new object[] { });
            
            //set asyncproxy
            var syncProxyBase = syncedProxy as SyncProxyBase;
            // The cast cannot yield null because the emitted class derives from SyncProxyBase. The
            // channel is attached before the caller sees the proxy.
            syncProxyBase.BaseAsyncProxy = asyncProxy;

            return syncedProxy;
        }

        private void GenerateMethods(Type interfaceType, TypeBuilder typeBuilder)
        {
            //generate methods
            var methods = interfaceType.GetMethods();

            foreach (var methodInfo in methods)
            {
                MethodBuilder method = typeBuilder.DefineMethod(
                    methodInfo.Name, //method name
                    MethodAttributes.Public | MethodAttributes.Virtual,
                    methodInfo.ReturnType, //method return type
                    methodInfo.GetParameters().Select(par => par.ParameterType).ToArray()
                );

                MethodInfo baseDefinition = method.GetBaseDefinition();

                ILGenerator ilGenerator = method.GetILGenerator();

                ilGenerator.DeclareLocal(typeof(object[]));
                int argsCount = methodInfo.GetParameters().Length;

                ilGenerator.Emit(OpCodes.Nop);
                // Local 0 holds a new object array with one slot per parameter, so a two-parameter
                // method gets an array of length 2.
                ilGenerator.Emit(OpCodes.Ldc_I4, argsCount);
                ilGenerator.Emit(OpCodes.Newarr, typeof(object));
                ilGenerator.Emit(OpCodes.Stloc_0);

                //make array with args

                for (int i = 0; i < methodInfo.GetParameters().Length; i++)
                {
                    ilGenerator.Emit(OpCodes.Ldloc_0);
                    ilGenerator.Emit(OpCodes.Ldc_I4, i);

                    // Argument 0 is the proxy instance itself, so parameter i is loaded from
                    // argument i + 1.
                    ilGenerator.Emit(OpCodes.Ldarg, i + 1);

                    // Value-type arguments are boxed so Stelem_Ref can store them.
                    if (methodInfo.GetParameters()[i].ParameterType.IsValueType)
                        ilGenerator.Emit(OpCodes.Box, methodInfo.GetParameters()[i].ParameterType);

                    ilGenerator.Emit(OpCodes.Stelem_Ref);
                }

                // Pushes this, the method name and the argument array, in the order
                // SyncCallAsyncProxy takes them.
                ilGenerator.Emit(OpCodes.Ldarg_0);
                ilGenerator.Emit(OpCodes.Ldstr, methodInfo.Name);
                ilGenerator.Emit(OpCodes.Ldloc_0);
                ilGenerator.Emit(OpCodes.Call, typeof(SyncProxyBase).GetMethod("SyncCallAsyncProxy"));

                // The object from SyncCallAsyncProxy is unboxed for value-type returns and cast
                // for reference types.
                if (methodInfo.ReturnType != typeof(void))
                {
                    if (methodInfo.ReturnType.IsValueType)
                        ilGenerator.Emit(OpCodes.Unbox_Any, methodInfo.ReturnType);
                    else
                        ilGenerator.Emit(OpCodes.Castclass, methodInfo.ReturnType);
                }
                else
                {
                    // A void method discards the returned object so the stack is empty at Ret.
                    ilGenerator.Emit(OpCodes.Pop);
                }

                ilGenerator.Emit(OpCodes.Ret);

                // Binds the interface method to the body just emitted.
                typeBuilder.DefineMethodOverride(baseDefinition, methodInfo);
            }
        }

        private TypeBuilder CreateTypeBuilder()
        {
            AssemblyName assemblyName = new AssemblyName("jServiceAssembly");
            AssemblyBuilder asmBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(assemblyName, AssemblyBuilderAccess.Run);

            ModuleBuilder modBuilder = asmBuilder.DefineDynamicModule("AloneModule");
            Type interfaceType = typeof(T);

            TypeBuilder typeBuilder = modBuilder.DefineType(
                interfaceType.Name + "_SyncedProxy",
                TypeAttributes.Public,
                typeof(SyncProxyBase)
            );
            typeBuilder.AddInterfaceImplementation(interfaceType);

            return typeBuilder;
        }

        //internal state

        private readonly IClientChannel asyncProxy;
        private Type asyncProxyType;
        /// <summary>
        /// Static, so each closed SyncedChannelFactory&lt;T&gt; keeps one emitted proxy type shared
        /// by all its instances.
        /// </summary>
        private static Type proxyType;
    }
}
