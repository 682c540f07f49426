/*
 * A MonoBehaviour that runs two lists of ActionQueues. Queues in m_queue advance once per Update
 * by Time.deltaTime, and those in m_fixedQueue once per FixedUpdate by Time.fixedDeltaTime.
 * AddAction and AddFixedAction wrap a single action in a new queue, so separately added actions
 * run side by side. AddQueue and AddFixedQueue register a prepared queue as it is.
 * ActionQueue.UpdateQueues drops each queue once it reports completion.
 */
using UnityEngine;
using System.Collections.Generic;

namespace VallaNex
{
    public class ActionHandler : MonoBehaviour
    {
        public List<ActionQueue> m_queue = new List<ActionQueue>();
        public List<ActionQueue> m_fixedQueue = new List<ActionQueue>();

        public Action AddAction(Action a)
        {
            // A fresh queue per call is what makes actions added to a handler run in parallel
            // rather than in sequence.
            ActionQueue queue = new ActionQueue();
            queue.AddAction(a);
            m_queue.Add(queue);
            return a;
        }

        public ActionQueue AddQueue(ActionQueue queue)
        {
            m_queue.Add(queue);
            return queue;
        }

        public Action AddFixedAction(Action a)
        {
            ActionQueue queue = new ActionQueue();
            queue.AddAction(a);
            m_fixedQueue.Add(queue);
            return a;
        }

        public ActionQueue AddFixedQueue(ActionQueue queue)
        {
            m_fixedQueue.Add(queue);
            return queue;
        }

        /// <summary>
        /// Drops every queue without touching the targets, so objects stay wherever the interrupted
        /// actions left them.
        /// </summary>
        public void ClearActions()
        {
            m_queue.Clear();
            m_fixedQueue.Clear();
        }

        void Update()
        {
            ActionQueue.UpdateQueues(m_queue, Time.deltaTime);
        }

        void FixedUpdate()
        {
            ActionQueue.UpdateQueues(m_fixedQueue, Time.fixedDeltaTime);
        }

        /// <summary>
        /// Counts queues, not actions: a queue holding five actions counts as one.
        /// </summary>
        public int GetCount()
        {
            return m_queue.Count + m_fixedQueue.Count;
        }
    }
}
