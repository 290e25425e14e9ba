using SSPConnectorManagerLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
#if LEGACY_CLIENT
using Obvimex.AnalogSensorTerminal;
#else
using Obvimex.RawDataReceiveClient;
#endif

namespace SSPConnectorUtil
{
    public class FormSSP : Form
    {
#if LEGACY_CLIENT
        private const string ConfigFileName = "libSspLegacyClient.xml";
#else
        private const string ConfigFileName = "libSspClient.xml";
#endif
        // 列番号
        private const int ColumnControl = 1;
        private const int ColumnRawData = 2;
        private const int ColumnSamples = 3;

        private readonly int sspIndex;
        private bool capturing;
        private readonly Dictionary<int, long> samples = new Dictionary<int, long>();
        private readonly ListView listSSP = new ListView { Dock = DockStyle.Fill, View = View.Details };
        private readonly Button buttonCapture = new Button { Dock = DockStyle.Bottom, Text = "Capture" };
        private readonly Label labelCapture = new Label { Dock = DockStyle.Bottom };

        public FormSSP(int sspIndex, bool autoConnect, bool visible)
        {
            this.sspIndex = sspIndex;
            Text = "SSP Connector";
            if (!visible)
            {
                // 閉じるまで表示しない
                WindowState = FormWindowState.Minimized;
                ShowInTaskbar = false;
            }
            listSSP.Columns.Add("SSP");
            listSSP.Columns.Add("Control", 80);
            listSSP.Columns.Add("RawData", 80);
            listSSP.Columns.Add("Samples");
            buttonCapture.Click += buttonCapture_Click;
            Controls.Add(listSSP);
            Controls.Add(labelCapture);
            Controls.Add(buttonCapture);
            // 別スレッドからのイベントを画面スレッドへ渡せるように先にハンドルを作る
            CreateHandle();

            var client = Client.Instance;
            client.ControlConnect += c_SSPConnectorManagerLib.ControlConnect;
            client.ControlConnect += OnControlConnect;
            client.RawDataConnect += c_SSPConnectorManagerLib.RawDataConnect;
            client.RawDataConnect += OnRawDataConnect;
            client.RawDataReceived += OnRawDataReceived;
            if (autoConnect)
            {
                string directory = new FileInfo(Assembly.GetExecutingAssembly().Location).Directory.FullName;
                client.Start(directory + "\\" + ConfigFileName);
            }
        }

        private void OnControlConnect(bool isOn, int SSPIndex)
        {
            BeginInvoke(new Action(() => ShowRow(SSPIndex, ColumnControl, isOn ? "Connected" : "Disconnected")));
        }

        private void OnRawDataConnect(bool isOn, int SSPIndex)
        {
            BeginInvoke(new Action(() => ShowRow(SSPIndex, ColumnRawData, isOn ? "Connected" : "Disconnected")));
        }

        private void OnRawDataReceived(short[] receiveData, int SSPIndex)
        {
            // 8chで1サンプル
            int count = receiveData.Length / 8;
            BeginInvoke(new Action(() =>
            {
                long total;
                samples.TryGetValue(SSPIndex, out total);
                samples[SSPIndex] = total + count;
                ShowRow(SSPIndex, ColumnSamples, samples[SSPIndex].ToString());
            }));
        }

        // SSP番号の行を必要なだけ作ってから表示する
        private void ShowRow(int SSPIndex, int column, string text)
        {
            while (listSSP.Items.Count <= SSPIndex)
            {
                listSSP.Items.Add(new ListViewItem(new[] { listSSP.Items.Count.ToString(), "Disconnected", "Disconnected", "0" }));
            }
            listSSP.Items[SSPIndex].SubItems[column].Text = text;
        }

        private void buttonCapture_Click(object sender, EventArgs e)
        {
            bool accepted = Client.Instance.CaptureControl(!capturing, sspIndex);
            labelCapture.Text = (capturing ? "Capture stop " : "Capture start ") + (accepted ? "accepted" : "refused");
            if (accepted)
            {
                capturing = !capturing;
                buttonCapture.Text = capturing ? "Stop" : "Capture";
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            var client = Client.Instance;
            if (capturing)
            {
                client.CaptureControl(false, sspIndex);
            }
            client.End();
            client.ControlConnect -= c_SSPConnectorManagerLib.ControlConnect;
            client.ControlConnect -= OnControlConnect;
            client.RawDataConnect -= c_SSPConnectorManagerLib.RawDataConnect;
            client.RawDataConnect -= OnRawDataConnect;
            client.RawDataReceived -= OnRawDataReceived;
            c_SSPConnectorManagerLib.CloseSSPList();
            base.OnFormClosing(e);
        }
    }
}
