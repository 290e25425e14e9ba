/*
 * Runs a background worker that takes queued items and writes them to rolling files. Raw-data
 * sample arrays go to CSV and binary files, and control strings go to a text file. Start creates
 * the queue and directories, fixes a per-run timestamp prefix and launches the worker, and Enqueue
 * feeds the queue while the state is Run. Stop posts an end command, joins the worker, writes
 * whatever is still queued on the caller's thread and then closes both files. File errors set a
 * per-kind flag that silences that kind of output until the next Start, and they are reported to
 * event subscribers and the log.
 */
using Obvimex.AnalogSensorTerminal.Exception;
using Obvimex.AnalogSensorTerminal.Literals;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Threading;
using log4net;

namespace Obvimex.AnalogSensorTerminal
{
    /// <summary>
    /// The output settings are DataType, the two directories and the two rotation limits. Except
    /// for DataType, their setters throw while the state is Run, so they can only be changed
    /// between Stop and Start.
    /// </summary>
    class StoreFileThread
    {
        // Literals
        private const string CommandEnd = "END_THREAD";

        // Field
        private DataType _dataType;
        /// <summary>
        /// Number of 8-value CSV lines per text file before a new file is started; 0 turns text
        /// output off.
        /// </summary>
        private uint _maxLine = 0;
        private string _txtDirPath;
        /// <summary>
        /// Number of 8-value packets per binary file before a new file is started; 0 turns binary
        /// output off.
        /// </summary>
        private uint _maxPacket = 0;
        private string _binDirPath;

        public DataType DataType
        {
            get { return _dataType; }
            set { _dataType = value; }
        }

        public string TextDirPath
        {
            get { return _txtDirPath; }
            set
            {
                if (this.State == AstThreadState.Run)
                {
                    throw new AstException("Data is being written now");
                }
                _txtDirPath = value;
            }
        }

        public uint MaxLine
        {
            get { return _maxLine; }
            set
            {
                // Accepted values run from 0 to 1048576 inclusive; anything larger throws the
                // range exception before the state is checked.
                if (value < 0 || value > AstConst.MaxLineRows)
                {
                    throw new AstExceptionInvalidRange("Range of illegal to MaxLine(0 to 1048576) : "
                        + value);
                }
                else if (this.State == AstThreadState.Run)
                {
                    throw new AstException("Data is being written now");
                }
                _maxLine = value;
            }
        }

        public string BinDirPath
        {
            get { return _binDirPath; }
            set
            {
                if (this.State == AstThreadState.Run)
                {
                    throw new AstException("Data is being written now");
                }
                _binDirPath = value;
            }
        }

        public uint MaxPacket
        {
            get { return _maxPacket; }
            set
            {
                if (value < 0 || value > AstConst.MaxPacketSize)
                {
                    throw new AstExceptionInvalidRange("Range of illegal to MaxPacket(0 to 1048576) : "
                        + value);
                }
                else if (this.State == AstThreadState.Run)
                {
                    throw new AstException("Data is being written now");
                }
                _maxPacket = value;
            }
        }

        /// <summary>
        /// Handlers receive the data type, the path of the file that was in use and the caught
        /// exception.
        /// </summary>
        public delegate void FileIoExceptionReceivedHandler(DataType dataType, string filePath, System.SystemException ex);
        public event FileIoExceptionReceivedHandler FileIoExceptionReceived = null;

        private StreamWriter txtWriter = null;
        private BinaryWriter binWriter = null;
        private Thread writeFileThread = null;
        private BlockingCollection<object> writeFileQueue = null;
        /// <summary>
        /// Written under _stateLock but read without it; volatile lets the worker thread see a
        /// change to Stop made by another thread.
        /// </summary>
        private volatile AstThreadState _state = AstThreadState.Init;
        private object _stateLock = new object();

        private AstThreadState State
        {
            get { return _state; }
            set
            {
                lock (_stateLock)
                {
                    _state = value;
                }
            }
        }

        /// <summary>
        /// Set once per Start; it starts with a backslash so it can be appended straight to a
        /// directory path.
        /// </summary>
        private string startTimeStr = "";
        /// <summary>
        /// One-based file sequence numbers. Each close increments them, so the next open gets a new
        /// name, and Start resets them to 1.
        /// </summary>
        private ulong textFileCount = 1;
        private ulong binFileCount = 1;
        /// <summary>
        /// Counts lines or packets in the current file; each open resets it to 0.
        /// </summary>
        private uint nowTextLine = 0;
        private uint nowPacket = 0;
        private string txtFilePath;
        private string binFilePath;
        /// <summary>
        /// Once set, all further writes of that kind are skipped until Start clears the flag.
        /// </summary>
        private bool IoErrDetectedTextFile;
        private bool IoErrDetectedBinFile;
        private string exeDirPath;

        public StoreFileThread()
        {
            // Directories given as relative paths are created, and their files opened, under the
            // folder of the entry assembly.
            string exePath = Assembly.GetEntryAssembly().Location;
            exeDirPath = Path.GetDirectoryName(exePath);
            this.State = AstThreadState.Stop;
        }

        /// <summary>
        /// Start writing file
        /// </summary>
        public void Start()
        {
            // Running
            if (this.State == AstThreadState.Run)
            {
                return;
            }
            // The queue is created even when nothing will be written, so Stop and Enqueue never
            // see a missing queue after a Start.
            writeFileQueue = new BlockingCollection<object>();

            // MaxLine, MaxPacket, DirPath
            if ((this.MaxLine == 0 && this.MaxPacket == 0)
                || (this.TextDirPath == "" && this.BinDirPath == ""))
            {
                // Nothing can be written, so no worker is started; Enqueue then drops every item
                // and Stop returns at once.
                this.State = AstThreadState.Stop;
            }
            else
            {
                this.State = AstThreadState.Run;

                // Reset IO Error flag
                IoErrDetectedTextFile = false;
                // The current directory is switched to the executable's folder only for the two
                // CreateDirectory calls and is restored afterwards. A failure to create one
                // directory turns off only that kind of output.
                IoErrDetectedBinFile = false;

                // Save current directory
                string saveCurDir = Directory.GetCurrentDirectory();

                // Change directory to EXE_dir
                Directory.SetCurrentDirectory(this.exeDirPath);

                // TextFileDir do not exist, Create it
                try
                {
                    if (this.TextDirPath != "")
                    {
                        Directory.CreateDirectory(this.TextDirPath);
                    }
                }
                catch (System.SystemException ex)
                {
                    this.PostTextFileIoExceptionMessage(this.DataType, ex);
                }

                // BinFileDir do not exist, Create it
                try
                {
                    if (this.BinDirPath != "")
                    {
                        Directory.CreateDirectory(this.BinDirPath);
                    }
                }
                catch (System.SystemException ex)
                {
                    this.PostBinFileIoExceptionMessage(this.DataType, ex);
                }

                // Change directory
                Directory.SetCurrentDirectory(saveCurDir);

                // Example: with TextDirPath "out" and the first raw-data file, TextFileOpen builds
                // "out\" followed by the 14-digit timestamp, then "-1.csv", under the executable's
                // folder.
                this.startTimeStr = @"\" + DateTime.Now.ToString("yyyyMMddHHmmss");
                this.textFileCount = 1;
                this.binFileCount = 1;

                // Start WriteFileThread
                writeFileThread = new Thread(new ThreadStart(WriteFileThreadProc));
                // As a background thread, the worker does not keep the process alive if Stop is
                // never called.
                writeFileThread.IsBackground = true;
                writeFileThread.Start();
            }

        }

        /// <summary>
        /// Stop writing file
        /// </summary>
        public void Stop()
        {
            // Stop or undefine
            if (this.State != AstThreadState.Run)
            {
                // Calling Stop twice, or before a successful Start, does nothing.
                return;
            }

            // Stop mode
            this.State = AstThreadState.Stop;

            // Send command of Thread stop
            writeFileQueue.Add(CommandEnd);

            // The worker returns either on the end command or on its next loop check after taking
            // one more item. Either way, Join makes sure it no longer touches the writers or the
            // counters before this thread uses them.
            writeFileThread.Join();
            writeFileThread = null;

            // Store remain data
            object[] arrayTemp = writeFileQueue.ToArray();
            string commandEnd;
            // Only the end command is passed over. Every other item still queued, control strings
            // among them, is written here on the caller's thread, so data queued before Stop is
            // not lost.
            foreach (var item in arrayTemp)
            {
                commandEnd = item as string;
                if (commandEnd == CommandEnd)
                {
                    continue;
                }
                // Store the remain item to file
                WriteTextFile(item);
                WriteBinFile(item);
            }

            // Close file
            this.TextFileClose();
            // Both closes increment the file counters, and Start resets them to 1 for the next
            // run.
            this.BinFileClose();

            // Abandon BlockingCollection object
            if (writeFileQueue != null)
            {
                // Enqueue checks the state first, so after Stop it returns without touching the
                // disposed queue.
                writeFileQueue.Dispose();
                writeFileQueue = null;
            }
        }

        /// <summary>
        /// End writing file
        /// (same as Stop)
        /// </summary>
        public void End()
        {
            this.Stop();
        }

        /// <summary>
        /// Put data to be written at the end of Queue
        /// </summary>
        /// <param name="terminalId">Terminal ID</param>
        /// <returns>void</returns>
        public void Enqueue(ulong terminalId, object data)
        {
            // MaxLine, MaxPacket
            if (this.MaxLine == 0 && this.MaxPacket == 0)
            {
                // Items are dropped silently when both limits are 0 or when the worker is not
                // running.
                return;
            }

            // Stop cannot set its state between the check and the Add
            lock (_stateLock)
            {
                // Stop mode
                if (this.State != AstThreadState.Run)
                {
                    return;
                }

                // Put item to the queue
                writeFileQueue.Add(data);
            }
        }

        /// <summary>
        /// Open text file
        /// </summary>
        private void TextFileOpen()
        {
            txtFilePath = "";
            string fileNameTemp = this.startTimeStr;
            // The line counter is reset on every open, including the reopen after rotation, so
            // each file gets its own count of up to MaxLine.
            this.nowTextLine = 0;

            switch (this.DataType)
            {
                case DataType.RawData:
                    fileNameTemp = fileNameTemp + "-" + this.textFileCount;
                    // Raw data goes to "<dir>\<timestamp>-<n>.csv". Control messages go to
                    // "<dir>\<timestamp>CONF-<n>.txt".
                    txtFilePath = Path.Combine(this.exeDirPath, this.TextDirPath + fileNameTemp + ".csv");
                    break;
                case DataType.Control:
                    fileNameTemp = fileNameTemp + "CONF-" + this.textFileCount;
                    fileNameTemp = fileNameTemp + ".txt";
                    txtFilePath = Path.Combine(this.exeDirPath, this.TextDirPath + fileNameTemp);
                    break;
                default:
                    // Other data types get no text file, so txtWriter stays null and every text
                    // write returns early.
                    return;
            }

            if (txtFilePath == "")
            {
                return;
            }

            try
            {
                // The StreamWriter overwrites an existing file of the same name. Because AutoFlush
                // is off, the write methods flush explicitly after each item.
                this.txtWriter = new StreamWriter(txtFilePath);
                this.txtWriter.AutoFlush = false;
            }
            catch (System.SystemException ex)
            {
                // If the open fails, txtWriter stays null and the error flag stops all further
                // text output in this run.
                this.PostTextFileIoExceptionMessage(this.DataType, ex);
            }
        }

        /// <summary>
        /// Close text file
        /// </summary>

        private void TextFileClose()
        {
            if (this.txtWriter == null)
            {
                return;
            }

            try
            {
                this.txtWriter.Close();
            }
            catch (System.SystemException ex)
            {
                this.PostTextFileIoExceptionMessage(this.DataType, ex);
            }
            this.txtWriter.Dispose();
            this.txtWriter = null;
            // Advancing the counter here means the next TextFileOpen, from rotation or from a
            // later item, gets the next sequence number.
            this.textFileCount++;
        }

        /// <summary>
        /// Open binary file
        /// </summary>
        private void BinFileOpen()
        {
            binFilePath = "";
            this.nowPacket = 0;
            string fileNameTemp = this.startTimeStr;

            // Only raw data has a binary form, named "<dir>\<timestamp>-<n>.bin"; any other type
            // leaves the path empty and no file is opened.
            switch (this.DataType)
            {
                case DataType.RawData:
                    fileNameTemp = fileNameTemp + "-" + this.binFileCount;
                    binFilePath = Path.Combine(this.exeDirPath, this.BinDirPath + fileNameTemp + ".bin");
                    break;
                default:
                    break;
            }

            if (binFilePath == "")
            {
                return;
            }

            try
            {
                // File.Create overwrites an existing file of the same name, as the text file does; a
                // failure leaves binWriter null and sets the binary error flag.
                binWriter = new BinaryWriter(File.Create(binFilePath));
            }
            catch (System.SystemException ex)
            {
                this.PostBinFileIoExceptionMessage(this.DataType, ex);
            }

        }

        /// <summary>
        /// Close binary file
        /// </summary>
        private void BinFileClose()
        {
            if (this.binWriter == null)
            {
                return;
            }

            try
            {
                this.binWriter.Close();
            }
            catch (System.SystemException ex)
            {
                this.PostBinFileIoExceptionMessage(this.DataType, ex);
            }
            this.binWriter.Dispose();
            this.binWriter = null;
            // Advancing the counter here means the next BinFileOpen, from rotation or from a later
            // item, gets the next sequence number.
            this.binFileCount++;
        }

        /// <summary>
        /// Thread procedure
        /// </summary>
        private void WriteFileThreadProc()
        {
            while (true)
            {
                // Thread Stop
                if (this.State == AstThreadState.Stop)
                {
                    // Stop sets the state before it posts the end command, so the worker may exit
                    // here and leave the rest of the queue to Stop.
                    return;
                }

                // Wait for an item in the queue
                object item = null;
                // With an infinite timeout, TryTake blocks until an item arrives.
                if (writeFileQueue.TryTake(out item, Timeout.Infinite) == false)
                {
                    // Take out error
                    continue;
                }

                string commandEnd = item as string;
                if (commandEnd != null)
                {
                    // Only the sentinel ends the loop; any other string falls through to the
                    // writers.
                    if (commandEnd == CommandEnd)
                    {
                        return;
                    }
                }

                // Each item goes to both writers, and each writer decides on its own from its
                // limit and error flag whether to write.
                WriteTextFile(item);

                WriteBinFile(item);
            }
        }

        private void WriteTextFile(object obj)
        {
            // No file writing register or IO error
            if ((MaxLine == 0) || (IoErrDetectedTextFile))
            {
                // The file is opened lazily on the first item, so a run that receives no data
                // creates no text file.
                return;
            }

            // Open File
            if (this.txtWriter == null)
            {
                TextFileOpen();
            }

            switch (this.DataType)
            {
                // The item is cast to the type expected for DataType: short[] for raw data, string
                // for control.
                case DataType.RawData:
                    // Write RowData To text file
                    this.RawDataWriteText((short[])obj);
                    break;
                case DataType.Control:
                    // Write Control data to Text file
                    this.ControlDataWrite((string)obj);
                    break;
                default:
                    break;
            }
        }

        private void WriteBinFile(object obj)
        {
            // No file writing register or binary file IO error
            if ((MaxPacket == 0) || (IoErrDetectedBinFile) )
            {
                // Binary output is off when MaxPacket is 0 or after a binary IO error.
                return;
            }

            // Open File
            if (binWriter == null)
            {
                // As with text, the binary file is opened on the first item rather than at Start.
                BinFileOpen();
            }

            switch (this.DataType)
            {
                case DataType.RawData:
                    // Write RowData To binary file
                    this.RawDataWriteBin((short[])obj);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Write RawData to the text file
        /// </summary>
        /// <returns>void</returns>
        private void RawDataWriteText(short[] receiveData)
        {
            // No file writing
            if (txtWriter == null)
            {
                return;
            }

            // One CSV line takes 8 values. Example: a 20-element array gives 2 lines, and its last
            // 4 values do not appear in the CSV.
            uint count = (uint)receiveData.Length / AstConst.RawDataChannelDim;
            string str = null;

            // Output as csv file
            try
            {
                for (uint i = 0; i < count; i++)
                {
                    // Convert from int to string
                    str = string.Format("{0},{1},{2},{3},{4},{5},{6},{7}\r\n",
                        receiveData[i * 8],
                        receiveData[i * 8 + 1],
                        receiveData[i * 8 + 2],
                        receiveData[i * 8 + 3],
                        receiveData[i * 8 + 4],
                        receiveData[i * 8 + 5],
                        receiveData[i * 8 + 6],
                        receiveData[i * 8 + 7]);

                    // Write data to text file
                    this.txtWriter.Write(str);

                    // Text input count
                    this.nowTextLine++;

                    if (this.nowTextLine >= this.MaxLine)
                    {
                        // File close & open
                        this.txtWriter.Flush();
                        this.TextFileClose();
                        this.TextFileOpen();
                    }
                }

                // If the reopen during rotation failed, txtWriter is null here. The resulting
                // exception is caught below and reported like any other text IO error.
                this.txtWriter.Flush();
            }
            catch (System.SystemException ex)
            {
                this.PostTextFileIoExceptionMessage(this.DataType, ex);
            }
        }

        /// <summary>
        /// Write RawData to the binary file
        /// </summary>
        /// <returns>void</returns>
        private void RawDataWriteBin(short[] receiveData)
        {
            // ch binary data count
            int count = 0;

            // No file writing
            if (binWriter == null)
            {
                return;
            }

            // Output as bin file
            try
            {
                // Every value is written as a 2-byte short, including any that do not make up a
                // full group of 8.
                foreach (short item in receiveData)
                {
                    // Write the sample to the binary file
                    this.binWriter.Write(item);

                    count++;

                    // ch data is ready to write
                    if ((count % AstConst.RawDataChannelDim) == 0)
                    {
                        // Binary packet input count
                        this.nowPacket++;

                        // The packet count comes from the local count, which restarts at 0 on
                        // every call, so a partial group of 8 at the end of an array is never
                        // counted. Example: with MaxPacket 2 and a 24-value array, the file
                        // rotates after values 16 and 24.
                        if (this.nowPacket >= this.MaxPacket)
                        {
                            // File close & open
                            this.binWriter.Flush();
                            this.BinFileClose();
                            this.BinFileOpen();
                        }
                    }
                }
                this.binWriter.Flush();
            }
            catch (System.SystemException ex)
            {
                this.PostBinFileIoExceptionMessage(this.DataType, ex);
            }
        }

        /// <summary>
        /// Write control data to the text file
        /// </summary>
        ///  <param name="receiveStr">object of control data</param>
        /// <returns>void</returns>
        private void ControlDataWrite(string receiveStr)
        {
            // No file writing
            if (txtWriter == null)
            {
                return;
            }

            // Output Control string to a text file
            try
            {
                // Each message becomes one CRLF-terminated line and is flushed at once. Control
                // files are not rotated here; nowTextLine only counts.
                this.txtWriter.Write(receiveStr + "\r\n");
                this.txtWriter.Flush();
                // Text input count
                this.nowTextLine++;
            }
            catch (System.SystemException ex)
            {
                this.PostTextFileIoExceptionMessage(this.DataType, ex);
            }
        }

        /// <summary>
        /// Sets the text error flag first, so writes that follow in the same run are skipped even
        /// when nobody subscribes.
        /// </summary>
        private void PostTextFileIoExceptionMessage(DataType dataType, SystemException ex)
        {
            // Output log
            ILog logUser = LogManager.GetLogger("LogUser");

            // Set flag IoError
            IoErrDetectedTextFile = true;

            logUser.Error(",Csv file write failed.");

            if (this.FileIoExceptionReceived == null)
            {
                return;
            }

            // Each subscriber is started separately with BeginInvoke, because BeginInvoke needs a
            // delegate with a single target. The handlers then run on the thread pool without
            // blocking the writer.
            foreach (FileIoExceptionReceivedHandler handler in this.FileIoExceptionReceived.GetInvocationList())
            {
                handler.BeginInvoke(this.DataType, txtFilePath, ex, null, null);
            }
        }

        /// <summary>
        /// Mirrors the text version for the binary file: it sets the binary flag and reports
        /// binFilePath.
        /// </summary>
        private void PostBinFileIoExceptionMessage(DataType dataType, SystemException ex)
        {
            // Output log
            ILog logUser = LogManager.GetLogger("LogUser");

            // Set flag IoError
            IoErrDetectedBinFile = true;

            logUser.Error(",Bin file write failed.");

            if (this.FileIoExceptionReceived == null)
            {
                return;
            }

            foreach (FileIoExceptionReceivedHandler handler in this.FileIoExceptionReceived.GetInvocationList())
            {
                handler.BeginInvoke(this.DataType, binFilePath, ex, null, null);
            }
        }
    }
}
