/*
 * Declares a tuner board contract that returns its friendly name as a raw pointer and answers each
 * capability query with an Int32 rather than a bool.
 */
using System;

#pragma warning disable 1591

namespace TVServices.Core
{
    public interface IBoard
    {
      IntPtr GetFriendlyName_C();
      Int32 SupportsDVBT_C();
      Int32 SupportsDVBC_C();
      Int32 SupportsDVBS_C();
      Int32 SupportsATSC_C();
      Int32 SupportsATSCMH_C();
      Int32 SupportsQAM_C();
      Int32 SupportsAnalogTuner_C();
      Int32 SupportsFMRadio_C();
      Int32 SupportsAnalog_C();
      Int32 SupportsDCR_C();
      Int32 IsPresent_C();
    }
}
