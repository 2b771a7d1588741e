using System;

namespace melmelor
{
    /*
     *  VAS Mode to be set such as
    VAS only: Mode where only VAS flow is done and Pay flow is ignored.
    Dual mode: Mode where both VAS and pay flow is done in a single tap.
    Pay only: Mode where a normal Pay flow is done.
    Sign up: Mode where only the VAS Sign up is done.
     */
    public enum VasMode
    {
        /*
        * VAS_ONLY - only VAS process will be performed without terminal data fetching.
        */
        VASOnly,

        /*
        * DUAL_MODE - both VAS and pay processes will be performed, terminal data fetching included.
        */
        DualMode,

        /*
        * PAY_ONLY - only pay process will be performed without terminal data fetching.
        */
        PayOnly,

        /*
        * SIGNUP - device use to sign up to the application using the ID provided by the mobile device.
        */
        Signup,

        /*
       * No distinction between DUAL, VAS aand Pay mode, device tries to performan all (similar to 1.0 VAS
       * implementation.
       */
        Single
    }
}
