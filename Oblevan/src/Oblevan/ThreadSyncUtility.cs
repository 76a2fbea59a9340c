/*
 * Lets any thread hand an Action to Unity's main thread: Synchronize puts it on a concurrent
 * queue, and every Update drains that queue completely, running the actions in enqueue order.
 * Awake must have set the static instance before the first Synchronize call.
 */
using System.Collections.Concurrent;
using System;
using UnityEngine;

namespace Oblevan
{
    public class ThreadSyncUtility : MonoBehaviour
    {
        private static ThreadSyncUtility instance;
        private readonly ConcurrentQueue<Action> syncQueue = new ConcurrentQueue<Action>();

        private void Awake()
        {
            instance = this;
        }

        private void Update()
        {
            // Actions enqueued while draining also run in this same frame.
            while (!instance.syncQueue.IsEmpty)
            {
                if (instance.syncQueue.TryDequeue(out Action action))
                {
                    action();
                }
            }
        }

        public static void Synchronize(Action action)
        {
            instance.syncQueue.Enqueue(action);
        }
    }
}
