using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace IV_Play.Classes
{
    public class ArtLoader : IDisposable
    {
        // A thread-safe queue to hold requests for images to be loaded.
        private readonly BlockingCollection<ArtRequest> _requestQueue = new BlockingCollection<ArtRequest>();
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private readonly List<Task> _workers = new List<Task>();

        public ArtLoader()
        {
            // Half the logical processors, but at least one. On a 1-core machine this gives 1
            // worker; on 16 cores, 8.
            int workerCount = Math.Max(1, Environment.ProcessorCount / 2);
            for (int i = 0; i < workerCount; i++)
            {
                // LongRunning gives each worker its own thread, because each one blocks on the
                // queue for the loader's lifetime.
                _workers.Add(Task.Factory.StartNew(() => ProcessArtRequests(), _cts.Token,
                    TaskCreationOptions.LongRunning, TaskScheduler.Default));
            }
        }

        /// <summary>
        /// The public method called from the UI thread. It returns a Task immediately.
        /// </summary>
        public Task<Bitmap> LoadArtAsync(string filePath)
        {
            var tcs = new TaskCompletionSource<Bitmap>();
            var request = new ArtRequest { FilePath = filePath, Tcs = tcs };

            // Add the request to the queue for a worker thread to handle.
            if (!_requestQueue.IsAddingCompleted)
            {
                _requestQueue.Add(request);
            }
            else
            {
                tcs.TrySetCanceled();
            }
            return tcs.Task;
        }

        private void ProcessArtRequests()
        {
            try
            {
                foreach (var request in _requestQueue.GetConsumingEnumerable(_cts.Token))
                {
                    try
                    {
                        // A result that is not a Bitmap becomes null rather than an exception.
                        Bitmap bitmap = ImageLoader.LoadImageUnlocked(request.FilePath) as Bitmap;
                        request.Tcs.TrySetResult(bitmap);
                    }
                    catch (Exception ex)
                    {
                        // A failure completes only that request's task, and the worker keeps
                        // going.
                        request.Tcs.TrySetException(ex);
                    }
                }
            }
            catch (OperationCanceledException) { } // Expected on disposal
        }

        public void Dispose()
        {
            // CompleteAdding comes first so new requests are cancelled instead of queued. Cancel
            // then stops the workers. Requests still waiting in the queue are cancelled below.
            _requestQueue.CompleteAdding();
            _cts.Cancel();
            // Waits at most 500 ms. Workers still running after that can touch the token and queue
            // after they are disposed.
            try { Task.WaitAll(_workers.ToArray(), 500); } catch (Exception) { }
            while (_requestQueue.TryTake(out var pending)) pending.Tcs.TrySetCanceled();
            _cts.Dispose();
            _requestQueue.Dispose();
        }

        private class ArtRequest
        {
            public string FilePath { get; set; }
            public TaskCompletionSource<Bitmap> Tcs { get; set; }
        }
    }
}
