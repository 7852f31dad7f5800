/*
 * State machine contract of the hand-written async methods (mduap): wtttd runs the next step,
 * mlebh hands the boxed copy to the builder.
 */
namespace dalvino
{
    internal interface cvgta
    {
        void wtttd();

        void mlebh(cvgta stateMachine);
    }
}
