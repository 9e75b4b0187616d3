/*
 * Holds compile-time constants for the OPC service: core version numbers, update-rate bounds, an
 * item limit, and flags for array support and for each memory area.
 */
#region Using Directives

using Opc;
using Opc.Da;

#endregion

namespace GARRILIX.Plcsim
{
	/// <summary>
	/// Describes the configuration of the OPC service.
	/// </summary>
	public static class Configuration
	{
        #region Public Members
        public const int CoreMajorVersion = 1;
        public const int CoreMinorVersion = 2;
        public const int MaxUpdateRate = 1000;
        public const int MinUpdateRate = 10;
        /// <summary>
        /// Driver.Initialize stops placing valid items once it has placed this many.
        /// </summary>
        public const int MaxItems = 10;
        public const bool SupportArrays = false;
        public const bool SupportFlagArea = true;
        public const bool SupportDataBlockArea = false;
        public const bool SupportInputArea = false;
        public const bool SupportOutputArea = false;
        #endregion
    }
}
