/*
 * Declares a channel contract that returns its preferred number as an Int32 or as raw pointers.
 */
using System;

#pragma warning disable 1591

namespace TVServices.Core
{
    public interface IChannel
    {
      Int32 GetPreferredNumber_C();
      IntPtr GetPreferredNumber_Alloc_C();
      IntPtr GetPreferredName_Alloc_C();
      IntPtr GetPreferredNumberName_Alloc_C();
    }
}
