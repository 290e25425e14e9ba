/*
 * Exposes a public static API for controlling connectors that are addressed by an SSP index, plus
 * helpers that reinterpret native pointers. Each manager method forwards its arguments unchanged
 * to a static method on Module1, and the connector calls also pass Module1.SspConnector.
 * c_SSPSettingInfo is an immutable set of buffer counts whose IsUsedSSP flag is fixed at
 * construction.
 */
using System;

// This is the main DLL file.

namespace SSPConnectorManagerLib
{
    public static class c_UtilLib
    {

        /// <summary>
        /// Casts the raw pointer to IntPtr without copying the data it points to, so callers need
        /// an unsafe context.
        /// </summary>
        internal static unsafe IntPtr AsIntPtr(void* p)
        {
            return (IntPtr)p;
        }
        /// <summary>
        /// IntPtrToHWND and AsHWND have the same body, so they give the same HWND__ pointer for a
        /// given IntPtr.
        /// </summary>
        internal static unsafe HWND__* IntPtrToHWND(IntPtr p)
        {
            return (HWND__*)p.ToPointer();
        }
        internal static unsafe HWND__* AsHWND(IntPtr p)
        {
            return (HWND__*)p.ToPointer();
        }

    }

    public static class c_SSPConnectorManagerLib
    {
        public enum LOG_LEVEL
        {
            LEVEL_DEBUG = 0,
            LEVEL_INFO = 1,
            LEVEL_WARN = 2,
            LEVEL_ERROR = 3,
            LEVEL_FATAL = 4,
        }

        public static readonly string MainFormProperty;

        /// <summary>
        /// Always returns true, and IsLoaded2 returns this same value.
        /// </summary>
        public static bool IsLoaded
        {
            get
            {
                return true;
            }
        }

        public static bool IsLoaded2
        {
            get
            {
                return IsLoaded;
            }
        }

        public static void CloseSSPList()
        {
            Module1.ResetRawBuffers();
        }
		
		public static void SetNumInternalRawDataBuffR(int SSPIndex, int num8Data)
		{
			Module1.setNumInternalRawDataBuff(SSPIndex, num8Data);
		}

        public static void SetRawDataReceivedCallbackR(int num8DataAtOnce)
        {
			// Registers Module1.RawDataReceivedCallback, passing num8DataAtOnce along with it.
			Module1.setRawDataReceivedCallback(Module1.RawDataReceivedCallback, num8DataAtOnce);
        }

        public static void ControlConnect(bool isOn, int SSPIndex)
        {
            Module1.SetConnectorFlagged(Module1.SspConnector, isOn, SSPIndex);
        }

        public static void RawDataConnect(bool isOn, int SSPIndex)
        {
            Module1.SetConnectorEnabled(Module1.SspConnector, isOn, SSPIndex);
        }

        public static void ClearSave(int SSPIndex)
        {
            Module1.SetConnectorMode(Module1.SspConnector, SSPIndex);
        }
		
		/// <summary>
		/// The overload that takes an index reads the value for one SSP, while the parameterless
		/// overload calls a different Module1 method.
		/// </summary>
		public static int GetCurrentMaxNumData(int SSPIndex)
		{
            return Module1.getCurrentMaxNumDataOfSSP(SSPIndex);
		}
		public static int GetCurrentMaxNumData()
		{
            return Module1.getCurrentMaxNumData();
		}

        public static int GetCurrentMaxNumStockedEvent(int SSPIndex)
		{
            return Module1.getCurrentMaxNumStockedEventOfSSP(SSPIndex);
		}
		public static int GetCurrentMaxNumStockedEvent()
		{
            return Module1.getCurrentMaxNumStockedEvent();
		}
    };

    //コネクタ設定情報クラスの実装
    public class c_SSPSettingInfo
    {
		public readonly int NumInternalRawDataBuff;
        public readonly int NumDataAtOnce;
        public readonly int NumFilenameBuff;
		public readonly bool IsUsedSSP;

        public c_SSPSettingInfo(int numInternalRawDataBuff, int numDataAtOnce, int numFilenameBuff)
        {
			NumInternalRawDataBuff = numInternalRawDataBuff;
            NumDataAtOnce = numDataAtOnce;
            NumFilenameBuff = numFilenameBuff;
			// Only a count of exactly zero marks the SSP as unused. For example, (0, 8, 4) gives
			// false, and (16, 8, 4) or a negative count gives true.
			IsUsedSSP = numInternalRawDataBuff != 0;
        }
    };
}
