/*
 * Marks a hand-written async method with the type of its state machine.
 */
using System;

namespace dalvino
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class sidfmAttribute : Attribute
    {
        private readonly Type stateMachineType;

        public sidfmAttribute(Type stateMachineType)
        {
            this.stateMachineType = stateMachineType;
        }
    }
}
