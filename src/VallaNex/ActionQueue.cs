/*
 * Holds an ordered list of actions that run one after another, tracked by the index currentAction.
 * UpdateQueue ticks only the current action and moves on when Tick returns true. After the last
 * action, the queue restarts from the first if repeat is set and the run count allows it;
 * otherwise it reports completion. UpdateQueues, called from ActionHandler, applies this to a list
 * of queues and removes the ones that finish.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace VallaNex
{
    public class ActionQueue
    {
        public List<Action> actions = new List<Action>();
        public bool repeat = false;
        public int repeatCount = 0;
        public int currentAction = 0;
        private int runCount = 0;

        /// <summary>
        /// Sets the action's m_queue back-reference before appending, so the action knows which
        /// queue owns it.
        /// </summary>
        public Action AddAction(Action a)
        {
            a.m_queue = this;
            actions.Add(a);
            return a;
        }

        /// <summary>
        /// Rewinds to the first action, clears the run count and resets every action in the list.
        /// </summary>
        public void Reset()
        {
            currentAction = 0;
            runCount = 0;

            foreach (var a in actions)
            {
                a.Reset();
            }
        }

        /// <summary>
        /// Returns true once the queue has finished. An empty queue counts as finished at once.
        /// </summary>
        public bool UpdateQueue(float dt)
        {
            if (actions.Count == 0)
            {
                return true;
            }

            Action currentActionRef = actions[currentAction];
            bool queueComplete = false;
            
            // At most one action finishes per call, and the next one first ticks on the following
            // call.
            if (currentActionRef.Tick(dt))
            {
                currentAction += 1;
                
                if (currentAction >= actions.Count)
                {
                    runCount += 1;
                    
                    if (repeat == true)
                    {
                        // repeatCount 0 means repeat without end. Otherwise it is the total number
                        // of runs: repeatCount 3 restarts after runs 1 and 2 and completes after
                        // run 3.
                        if ((runCount < repeatCount) || (repeatCount == 0))
                        {
                            currentAction = 0;
                        }
                        else
                        {
                            queueComplete = true;
                        }
                    }
                    else
                    {
                        queueComplete = true;
                    }
                }
            }

            return queueComplete;
        }

        public static void UpdateQueues(List<ActionQueue> queues, float dt)
        {
            if (queues.Count > 0)
            {
                // Iterates backward so that removing a finished queue does not shift the queues
                // still to be visited.
                for (int k = queues.Count - 1; k >= 0; --k)
                {
                    ActionQueue queue = queues[k];
                    
                    if (queue.UpdateQueue(dt))
                    {
                        queues.Remove(queue);
                    }
                }
            }
        }

        /// <summary>
        /// Sums each action's m_duration once; repeats are not counted, so a repeating queue
        /// reports a single pass.
        /// </summary>
        public float GetTotalDuration()
        {
            float d = 0f;

            foreach (var a in actions)
            {
                d += a.m_duration;
            }

            return d;
        }
    }
}
