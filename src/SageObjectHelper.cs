/*
 * Releases COM wrappers while skipping null and non-COM values, logging release failures instead
 * of rethrowing them; the multiple-object variant applies this to each argument in order.
 */
using System;
using System.Runtime.InteropServices;

namespace ImportPropals
{
    public static class SageObjectHelper
    {
        public static void SafeRelease(object comObject)
        {
            // ReleaseComObject throws on non-COM objects, so such values are ignored here.
            if (comObject != null && Marshal.IsComObject(comObject))
            {
                try
                {
                    // Release handles the COM object reference counting
                    Marshal.ReleaseComObject(comObject);
                }
                catch (Exception ex)
                {
                    // Only log errors, not successful releases
                    NLogWrapper.LogError($"Error releasing COM object: {ex.Message}");
                    // Suppress exceptions from ReleaseComObject
                }
            }
        }

        public static void SafeReleaseMultiple(params object[] comObjects)
        {
            // A null or empty argument list does nothing; null elements are skipped by
            // SafeRelease.
            if (comObjects == null || comObjects.Length == 0)
                return;

            foreach (var obj in comObjects)
            {
                SafeRelease(obj);
            }
        }
    }
}
