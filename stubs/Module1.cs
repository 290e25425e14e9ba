// Stand-in for Module1, the connector library's native module. It handed SSP states and raw-data
// buffer settings to the measuring program through window handles; that program can't be had here,
// so this keeps what it is handed and computes every answer from that.
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace SSPConnectorManagerLib
{
    //SSPごとの接続状態と保存クリアの記録
    internal class SspConnectorState
    {
        public readonly ConcurrentDictionary<int, bool> ControlConnected = new ConcurrentDictionary<int, bool>();
        public readonly ConcurrentDictionary<int, bool> RawDataConnected = new ConcurrentDictionary<int, bool>();
        public readonly ConcurrentDictionary<int, bool> SaveCleared = new ConcurrentDictionary<int, bool>();
    }

    internal static class Module1
    {
        public static readonly SspConnectorState SspConnector = new SspConnectorState();

        //SSPごとの内部バッファの8chデータ数
        private static readonly ConcurrentDictionary<int, int> num8DataOfSSP = new ConcurrentDictionary<int, int>();
        private static int num8DataAtOnce;

        public static void SetConnectorFlagged(SspConnectorState connector, bool isOn, int SSPIndex)
        {
            connector.ControlConnected[SSPIndex] = isOn;
        }

        public static void SetConnectorEnabled(SspConnectorState connector, bool isOn, int SSPIndex)
        {
            connector.RawDataConnected[SSPIndex] = isOn;
        }

        public static void SetConnectorMode(SspConnectorState connector, int SSPIndex)
        {
            connector.SaveCleared[SSPIndex] = true;
        }

        public static void setNumInternalRawDataBuff(int SSPIndex, int num8Data)
        {
            num8DataOfSSP[SSPIndex] = num8Data;
        }

        public static void setRawDataReceivedCallback(Action callback, int num8DataAtOnce)
        {
            Module1.num8DataAtOnce = num8DataAtOnce;
        }

        //計測プログラムへの受け渡し先（このスタンドインでは受け取る相手がいない）
        public static void RawDataReceivedCallback()
        {
        }

        public static void ResetRawBuffers()
        {
            num8DataOfSSP.Clear();
        }

        public static int getCurrentMaxNumDataOfSSP(int SSPIndex)
        {
            int num8Data;
            return num8DataOfSSP.TryGetValue(SSPIndex, out num8Data) ? num8Data : 0;
        }

        public static int getCurrentMaxNumData()
        {
            return num8DataOfSSP.Values.DefaultIfEmpty(0).Max();
        }

        //バッファに溜められる受け渡し回数
        public static int getCurrentMaxNumStockedEventOfSSP(int SSPIndex)
        {
            return num8DataAtOnce > 0 ? getCurrentMaxNumDataOfSSP(SSPIndex) / num8DataAtOnce : 0;
        }

        public static int getCurrentMaxNumStockedEvent()
        {
            return num8DataAtOnce > 0 ? getCurrentMaxNumData() / num8DataAtOnce : 0;
        }
    }
}
