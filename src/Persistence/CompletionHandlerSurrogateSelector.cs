/*
 * Sends serialization of the two workflow callback wrapper types, matched by simple type name
 * only, to one shared surrogate. Every other type gets no surrogate.
 */
using System;
using System.Runtime.Serialization;

namespace UiPath.Executor.Persistence {
    internal class CompletionHandlerSurrogateSelector : ISurrogateSelector {
        
        private readonly ISerializationSurrogate _callbackWrapper = new ExceptionHandlerCallbackWrapperSerializer();
        private ISurrogateSelector _chain;

        public void ChainSelector(ISurrogateSelector selector) {
            _chain = selector;
        }

        public ISurrogateSelector GetNextSelector() {
            return _chain;
        }

        public ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector) {
            if (type.Name == "ActivityCompletionCallbackWrapper" || type.Name == "FaultCallbackWrapper") {
                selector = this;
                return _callbackWrapper;
            }

            // The stored chain is returned by GetNextSelector but is never consulted here.
            selector = null;
            return null;
        }
        
    }
}
