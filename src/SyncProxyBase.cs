/*
 * Runs an operation on a channel that exposes Begin/End method pairs as one blocking call. It
 * looks up the pair by name through reflection, starts the call, and hands the IAsyncResult
 * straight to End. BaseAsyncProxy must be set before any call.
 */
namespace solbeBex.Client.Communication
{
    using System;
    using System.Linq;
    using System.ServiceModel;
    using System.Reflection;
    using System.Reflection.Emit;
    using System.Collections.Generic;


    public abstract class SyncProxyBase
    {
        public IClientChannel BaseAsyncProxy
        {
            get { return baseAsyncProxy; }
            internal set { baseAsyncProxy = value; }
        }

        public object SyncCallAsyncProxy(string methodName, object[] args)
        {
            var asyncProxy = BaseAsyncProxy;
            var asyncProxyType = asyncProxy.GetType();

            // GetMethod by name alone throws AmbiguousMatchException if the channel type overloads
            // that name.
            var beginMethod = asyncProxyType.GetMethod("Begin" + methodName);
            var endMethod = asyncProxyType.GetMethod("End" + methodName);

            if (beginMethod == null) throw new NotImplementedException("Begin" + methodName + " not found on asynced proxy class");

            if (endMethod == null) throw new NotImplementedException("End" + methodName + " not found on asynced proxy class");

            //Begin<MethodName>(..., AsyncCallback callback, object asyncState)
            if (args == null)
                args = new object[] { }; 

            // Begin takes the operation's own arguments followed by a callback and a state object.
            // Arguments {5, "x"} become {5, "x", null, new Guid}, so no callback is passed and the
            // state is a fresh Guid.
            var argsl = args.ToList();
            argsl.AddRange(new object[] {null} );
            argsl.AddRange(new object[] { Guid.NewGuid() });
            args = argsl.ToArray();

            // call begin method 
            var asyncResult = beginMethod.Invoke(asyncProxy, args);

            //End<MethodName>(, IAsyncResult result)

            var result = endMethod.Invoke(asyncProxy, new object[] { asyncResult});

            return result;
        }

        //internal state
        protected IClientChannel baseAsyncProxy;
    }
}
