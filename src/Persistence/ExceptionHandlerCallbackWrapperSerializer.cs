/*
 * Saves and rebuilds callback wrapper objects by reaching their private fields through
 * ReflectionMagic's dynamic access. Saving stores the activity instance, the callback name, and
 * the declaring assembly and type names. It also stores the callback's target, but only when that
 * target is an ExceptionHandlerImpl.CompletionHandler. Loading writes those fields back onto the
 * object being deserialized and, when a target was stored, rebuilds the delegate from the callback
 * name.
 */
using System;
using System.Activities;
using System.Runtime.Serialization;
using System.Text;
using ReflectionMagic;
using UiPath.Executor.Tracking;

namespace UiPath.Executor.Persistence {
    internal class ExceptionHandlerCallbackWrapperSerializer : ISerializationSurrogate {

        const string activityInstanceKey = "activityInstance";
        const string callbackNameKey = "callbackName";
        const string declaringAssemblyNameKey = "declaringAssemblyName";
        const string declaringTypeNameKey = "declaringTypeName";
        const string targetKey = "target";


        public void GetObjectData(object objectToSerialize, SerializationInfo info, StreamingContext context) {
            dynamic dynamicInstance = objectToSerialize.AsDynamic();
            // Called before any field is read, so whatever state it prepares is what gets stored.
            dynamicInstance.OnSerializing(context);
            Delegate callback = (Delegate)dynamicInstance.callback;
            info.AddValue(activityInstanceKey, (ActivityInstance)dynamicInstance.activityInstance);
            info.AddValue(callbackNameKey, (string)dynamicInstance.callbackName);
            info.AddValue(declaringAssemblyNameKey, (string)dynamicInstance.declaringAssemblyName);
            info.AddValue(declaringTypeNameKey, (string)dynamicInstance.declaringTypeName);

            // A null callback, or a target of any other type, writes no target entry, so loading
            // leaves the callback unset.
            var handler = callback?.Target as ExceptionHandlerImpl.CompletionHandler;
            if (handler != null) {
                info.AddValue(targetKey, handler);
            }
        }

        public object SetObjectData(object objectToDeserialize, SerializationInfo info, StreamingContext context, ISurrogateSelector selector) {
            var activityInstance = (ActivityInstance)info.GetValue(activityInstanceKey, typeof(ActivityInstance));

            dynamic instance = objectToDeserialize.AsDynamic();
            var callbackName = info.GetString(callbackNameKey);
            instance.activityInstance = activityInstance;
            instance.callbackName = callbackName;
            instance.declaringAssemblyName = info.GetString(declaringAssemblyNameKey);
            instance.declaringTypeName = info.GetString(declaringTypeNameKey);

            // GetValue throws when a name is missing, so the entries are scanned to find out
            // whether a target was written at all.
            var enumerator = info.GetEnumerator();
            while (enumerator.MoveNext()) {
                if (enumerator.Current.Name == targetKey) {
                    var completionHandler = (ExceptionHandlerImpl.CompletionHandler)info.GetValue(targetKey, typeof(ExceptionHandlerImpl.CompletionHandler));
                    // Only "OnComplete" and "OnFault" rebuild a delegate. For example, "OnFault"
                    // gives a FaultCallback bound to the restored handler's OnFault, while any
                    // other name leaves callback unset.
                    if (callbackName == "OnComplete") {
                        instance.callback = new CompletionCallback(completionHandler.OnComplete);
                    } else if (callbackName == "OnFault") {
                        instance.callback = new FaultCallback(completionHandler.OnFault);
                    }
                    break;
                }
            }

            // The object passed in is filled in place and returned as the result.
            return objectToDeserialize;
        }
    }
}
