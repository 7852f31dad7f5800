/*
 * Task builder of the hand-written async state machines. toyes creates the shared core, so every
 * copy of the builder (the state machine is a struct and gets boxed on the first suspension)
 * completes the same task. nxrzg boxes the machine once and resumes it when the awaiter
 * completes.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace dalvino
{
    internal struct smmdc
    {
        private Core core;

        private sealed class Core
        {
            public readonly TaskCompletionSource<vyykz> Completion = new TaskCompletionSource<vyykz>();
            public cvgta Boxed;
        }

        public static smmdc toyes()
        {
            smmdc builder = default(smmdc);
            builder.core = new Core();
            return builder;
        }

        public Task nktle
        {
            get { return core.Completion.Task; }
        }

        public void lolev<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : cvgta
        {
            stateMachine.wtttd();
        }

        public void nxrzg<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion
            where TStateMachine : cvgta
        {
            if (core.Boxed == null)
            {
                // The box holds a copy taken now, after the machine stored its state and awaiter.
                cvgta boxed = stateMachine;
                boxed.mlebh(boxed);
            }
            awaiter.UnsafeOnCompleted(new Action(core.Boxed.wtttd));
        }

        public void grrza(cvgta stateMachine)
        {
            core.Boxed = stateMachine;
        }

        public void psipr(Exception error)
        {
            OperationCanceledException canceled = error as OperationCanceledException;
            if (canceled != null)
            {
                core.Completion.TrySetCanceled(canceled.CancellationToken);
            }
            else
            {
                core.Completion.TrySetException(error);
            }
        }

        public void psczt()
        {
            core.Completion.TrySetResult(vyykz.rqihx);
        }
    }
}
