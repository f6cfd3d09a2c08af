/*
 * Declares the COM-visible contract that returns uint status codes for remote training operations.
 */
using System;
using System.Runtime.InteropServices;

namespace PFTrainingProxy
{
    [Guid("F62B2BE6-A469-4921-A21B-D02A5EEC72E5")]
    [ComVisible(true)]
    public interface IPFTrainingHelper
    {
         uint init(String url);
         uint scannow();
         uint test();
    }
}
