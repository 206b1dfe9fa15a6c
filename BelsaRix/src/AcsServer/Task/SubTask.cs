/*
 * Holds the methods for one device in two queues and hands out every request method before any
 * confirm method. NextMethod removes the method it returns, stores it in CurrentMethod and sets
 * IsConfirm to show which queue it came from. It returns null once both queues are empty, and Next
 * then drops the sub-task.
 */
using System.Collections.Generic;
using BelsaRix.AcsServer.Model;
using BelsaRix.AcsServer.Struct;

namespace BelsaRix.AcsServer.Task
{
    public class SubTask
    {
        // Request methods
        private LinkedList<AbstractMethod> requestMethods = null;

        // Confirm methods
        private LinkedList<AbstractMethod> confirmMethods = null;

        public string Mac { get; private set; }
        /// <summary>
        /// True only while the last method handed out came from the confirm queue; parse code reads
        /// it to tell a read-back from a request.
        /// </summary>
        public bool IsConfirm { get; set; }
        public AbstractMethod CurrentMethod { get; private set; }

        public SubTask(string mac)
        {
            this.requestMethods = new LinkedList<AbstractMethod>();
            this.confirmMethods = new LinkedList<AbstractMethod>();
            this.IsConfirm = false;
            this.Mac = mac;
        }

        // Add request method
        public void AddRequestMehtod(AbstractMethod method)
        {
            // Null methods are ignored here and in AddConfirmMehtod.
            if (method == null)
                return;
            requestMethods.AddLast(method);
        }

        // Add confirm method
        public void AddConfirmMehtod(AbstractMethod method)
        {
            if (method == null)
                return;
            confirmMethods.AddLast(method);
        }

        public AbstractMethod NextMethod()
        {
            // request method first
            if (requestMethods.Count > 0)
            {
                IsConfirm = false;

                var value = requestMethods.First.Value;
                requestMethods.RemoveFirst();
                CurrentMethod = value;
                
                return value;
            }
            else if (confirmMethods.Count > 0)
            {
                IsConfirm = true;

                var value = confirmMethods.First.Value;
                confirmMethods.RemoveFirst();
                CurrentMethod = value;
                
                return value;
            }
            return null;
        }

        /// <summary>
        /// Resets the sub-task so NextMethod returns null from now on.
        /// </summary>
        public void Clear()
        {
            this.IsConfirm = false;
            CurrentMethod = null;
            this.requestMethods.Clear();
            this.confirmMethods.Clear();
        }
    }
}
