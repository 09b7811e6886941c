// Stand-in for Unity's Addressables package (engine not rebuilt): LoadAssetAsync completes on the next
// frame with a blank placeholder of an art type (sprite, audio clip, sprite atlas...) named after the key,
// or with what Resources.Load finds at the key for other types (failing when nothing is there).
using System;
using System.Collections;
using System.IO;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    internal sealed class LoadOperation<TObject>
    {
        internal Action<AsyncOperationHandle<TObject>> completed;
        internal bool done, released;
        internal AsyncOperationStatus status;
        internal TObject result;
        internal Exception exception;
    }

    /// <summary>Handle on a load; default(handle) is invalid. Yield it in a coroutine to wait for the load.</summary>
    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        private readonly LoadOperation<TObject> op;

        internal AsyncOperationHandle(LoadOperation<TObject> op) { this.op = op; }

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                if (op == null) return;
                if (op.done) value?.Invoke(this);
                else op.completed += value;
            }
            remove { if (op != null) op.completed -= value; }
        }

        public bool IsDone => op != null && op.done;
        public AsyncOperationStatus Status => op == null ? AsyncOperationStatus.None : op.status;
        public TObject Result => op == null ? default : op.result;
        public Exception OperationException => op?.exception;
        public bool IsValid() => op != null && !op.released;

        internal void Finish()
        {
            op.done = true;
            var handlers = op.completed;
            op.completed = null;
            handlers?.Invoke(this);
        }

        internal void Release() { if (op != null) op.released = true; }

        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => !IsDone;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var op = new LoadOperation<TObject>();
            var handle = new AsyncOperationHandle<TObject>(op);
            string path = key?.ToString() ?? "";
            EngineLoop.Post(() =>
            {
                Object asset = Resources.IsArt(typeof(TObject))
                    ? Resources.Placeholder(typeof(TObject), Path.GetFileNameWithoutExtension(path))
                    : Resources.Load(path, typeof(TObject));
                if (asset is TObject found)
                {
                    op.result = found;
                    op.status = AsyncOperationStatus.Succeeded;
                }
                else
                {
                    op.status = AsyncOperationStatus.Failed;
                    op.exception = new Exception($"InvalidKeyException: No Location found for Key={path}, Type={typeof(TObject).Name}");
                }
                handle.Finish();
            });
            return handle;
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => handle.Release();
    }
}
