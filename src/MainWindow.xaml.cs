/*
 * Drives a serial bootloader download for a chosen MCU model from a WPF window. A hex or ibj file
 * is parsed into a 64 KB address table, trimmed from the selected start address to the end of its
 * data, and split into 128-byte chunks. Opening the port repeats a C1 frame on a timer until the
 * device acknowledges. The boot button then repeats A1, while the download button sends A0, whose
 * acknowledgement starts a BackgroundWorker that sends framed C2 packets followed by C3 and C4
 * frames. Incoming bytes are gathered in DataReceived, handed to a short-lived thread once a
 * length threshold is met, and decoded on the UI thread, where stepNum and IsReceiveOrderCx track
 * the expected reply and each packet's outcome. Settings are saved on close and restored at
 * startup.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using BootLoadApp.Class;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using MessageBox = System.Windows.MessageBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using IDataObject = System.Windows.IDataObject;
using Reflection = System.Reflection;
using Microsoft.Win32;
using System.Xml;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Threading;
using Newtonsoft.Json.Linq;

namespace BootLoadApp
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The XAML controls are built first because InitAPP reads and fills them.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            InitAPP();
        }
        
        /// <summary>
        /// This is a relative path, so it resolves against the process's current directory;
        /// SaveConfig and LoadConfig both use it.
        /// </summary>
        public static readonly string PathBootLoad = "Configuration\\BootLoad.conf";

        private readonly string ImagePath = "Image\\";

        /// <summary>
        /// Read once from the executing assembly's file version; it is shown in the title and in
        /// the version dialog.
        /// </summary>
        public static string Version = FileVersionInfo.GetVersionInfo(Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;

        /// <summary>
        /// DeviceChanged compares incoming window messages and their wParam against these values to
        /// react when serial adapters are plugged in or removed.
        /// </summary>
        public const int WM_DEVICECHANGE = 0x0219; //设备改变
        public const int DBT_DEVICEARRIVAL = 0x8000; //有新设备
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004; //有设备已删除


        /// <summary>
        /// Line break written before each 16-byte row of the program listing that GetHexDataValue
        /// builds.
        /// </summary>
        private string appendContent = "\r\n";      

        /// <summary>
        /// One port serves the whole session; while open, its baud rate switches between the combo
        /// box rate for C1 and privateBaudRate.
        /// </summary>
        private readonly SerialPort SerialPortB = new SerialPort();
        /// <summary>
        /// Shared by the receive event, the handler thread and the timeout tick;
        /// SerialPort_DataReceived resets it for each frame from the function code of the reply.
        /// </summary>
        private int THRESH_VALUE = 5; //最小有效接收数据的个数
        /// <summary>
        /// Collects bytes across DataReceived events until a frame is long enough; shouldClear
        /// tells the next event to start a fresh frame instead of appending.
        /// </summary>
        private readonly List<byte> receiveBuffer = new List<byte>();
        private bool shouldClear = true;
        /// <summary>
        /// Milliseconds between repeated C1 or A1 frames and the pause after each data packet; the
        /// text box value replaces it when the port opens.
        /// </summary>
        private int Interval = 100;

        /// <summary>
        /// Holds fully framed packets: every C2 data packet in order, then one C3 and one C4 frame
        /// as the last two entries.
        /// </summary>
        private List<List<byte>> SendDataAll2Bytes = new List<List<byte>>(); //存储串口数据发送二维数组
        /// <summary>
        /// Parallel to SendDataAll2Bytes: the UI thread records each packet's outcome here and the
        /// worker thread polls it.
        /// </summary>
        private List<C2State> IsReceiveOrderCx = new List<C2State>(); //List判断对应Cx状态标记数组
        /// <summary>
        /// Allows the worker one resend per failure reply; ReceiveDataDecodeC2 sets it back to true
        /// each time a new failure arrives.
        /// </summary>
        private bool IsC2Send = true; //用于指示C2及及以上帧异常发送判断

        private DispatcherTimer ClockTimer = new DispatcherTimer();
        private DispatcherTimer TimeoutTimer = new DispatcherTimer();
        private DispatcherTimer AutoSendDataTimer = new DispatcherTimer();
        private DispatcherTimer AutoSendBootTimer = new DispatcherTimer();

        private List<byte> readFileDataListByte = new List<byte>();//从文件中读取的bytes数组
        /// <summary>
        /// Holds 65536 entries once InitListHexData has run; the index equals the address, and
        /// blank bytes are 0xFF.
        /// </summary>
        public List<HexData> listHexData = new List<HexData>();//byte为点，地址为列 //文件地址与32位的数据 
        /// <summary>
        /// Program data in 128-byte chunks; GetSendDataBytes clones these before framing them.
        /// </summary>
        private List<List<byte>> FileReadAll2Bytes = new List<List<byte>>();
        /// <summary>
        /// Decides whether ReadFile shows the parsed listing; GetHexDataValue sets it to false when
        /// the first 3072 addresses hold data, and to true when it finds the end of the data.
        /// </summary>
        private bool readHexFileSuccess = true;
        /// <summary>
        /// Counts consecutive failure replies for A0, A1 or the current data packet; reaching 4
        /// ends that retry cycle.
        /// </summary>
        private byte ReceiveErrorNum = 0; //从机接收数据处理错误发送次数 
        /// <summary>
        /// Counts C1 frames sent, not replies received; every fifth frame raises an alert.
        /// </summary>
        private int C1Count = 0; //发送C1的次数，以判断是否连接
        /// <summary>
        /// Stays 0 while C1 is polled and becomes 1 after the C1 or A1 handshake. From 2 upward it
        /// is the position of the expected data reply plus 2, so stepNum 2 expects the reply to
        /// packet 0.
        /// </summary>
        private int stepNum = 0; //从A1开始流程 1为C1，2开始为C2 
        /// <summary>
        /// Period of TimeoutTimer, which StartTimeoutTimer arms after every received chunk.
        /// </summary>
        private const int TIMEOUT = 1500;  //设定串口接收数据超时1500ms
        private bool IsOpenFileRight = false; //结合openfiledialog使用，检查是否成功打开文件，并当文件未空时给出弹窗
        private bool IsReadRight = false; //判定读取是否正确 Hex文件读取到ff退出
        /// <summary>
        /// A run of this many blank 0xFF bytes after the data marks the end of the program in
        /// GetHexDataValue.
        /// </summary>
        private const int ReadMatchCount = 32; //匹配ff的数量，表示文件读取结束
        /// <summary>
        /// Payload size of each C2 packet; a shorter final chunk is padded with 0xFF up to this
        /// size.
        /// </summary>
        const int ByteSplitNum = 128;//128代表128个字节
        private ManualResetEvent manualReset = new ManualResetEvent(true);

        private BackgroundWorker backgroundWorker;

        /// <summary>
        /// Baud rate for A0, A1 and the data download; C1 polling uses the rate chosen in the combo
        /// box instead.
        /// </summary>
        public int privateBaudRate = 19200;

        /// <summary>
        /// Kept in the same order as the MCUTypeComboBox items, so a combo index selects the
        /// matching entry. This holds only while every XML node has an MCU_ChipName child, because
        /// a node without one adds no combo item.
        /// </summary>
        private List<MCUType> MCUTypeList = new List<MCUType>();
        /// <summary>
        /// Starts with a null name, which makes the open button refuse until a model is picked.
        /// </summary>
        private MCUType SelectedMCU = new MCUType();
        /// <summary>
        /// When true, SerialPort_DataReceived raises the length thresholds for C2, C3 and C4
        /// replies, and ReceivedDataHandler keeps only the last five bytes of those replies.
        /// </summary>
        public bool ISND = false;
        /// <summary>
        /// Chooses the dialog filter in OpenFile and the parser in ReadFile.
        /// </summary>
        public enum FileType
        {
            hex = 0,
            ibj = 1
        };

        /// <summary>
        /// Byte 2 of every reply is compared against these two status values.
        /// </summary>
        const byte ReceiveSucceed = 0x06, ReceiveFail = 0x15; //从机接收成功/失败反馈
        public enum ByteEndianMode
        {
            LittleEndian,
            BigEndian,
        }

        /// <summary>
        /// Outcome per packet: FlashWait until a reply arrives, then Right on acknowledge or Error
        /// on failure.
        /// </summary>
        public enum C2State
        {
            Error = 0,
            Right = 1,
            FlashWait = 2,
        }

        /// <summary>
        /// String codes appended to the alerts raised during the handshake and the download, so
        /// each failure point can be told apart.
        /// </summary>
        public static class ErrorCode
        {
            // 接收错误
            public const string ReceiveC1 = "0x800101";
            public const string ReceiveMCU = "0x800102";
            public const string ReceiveDataLength = "0x800103";
            public const string ReceiveDataTop = "0x800104";
            
            // CRC错误
            public const string ReceiveCheckErrorC1 = "0x800201";
            public const string ReceiveCheckErrorA0 = "0x800202";
            public const string ReceiveCheckErrorA1 = "0x800203";
            public const string ReceiveCheckErrorC2 = "0x800204";
            public const string ReceiveCheckErrorC3 = "0x800205";
            public const string ReceiveCheckErrorC4 = "0x800206";
            
            // 接收错误
            public const string ReceiveAnErrorC1 = "0x800301";
            public const string ReceiveAnErrorA0 = "0x800302";
            public const string ReceiveAnErrorA1 = "0x800303";
            public const string ReceiveAnErrorC2 = "0x800304";
        }

        // 颜色
        private static Color ErrorColor = Color.FromArgb(0xFF, 0xCC, 0x33, 0x66); //报错颜色

        //直接存config,简化读取流程
        private void SaveConfig()
        {
            // Builds a fresh Configuration from the current control values and writes it to
            // PathBootLoad; this runs when the window closes.
            Configuration config = new Configuration();
            SaveConfig(config);
            Configuration.Save(config, PathBootLoad);
        }

        //保存的内容为字符串
        private void SaveConfig(Configuration config)
        {
            //com的指定很重要
            config.Add("com", PortsComboBox.Text);
            // The keys written here must match the ones ReadConfig reads back. Text is stored for
            // port, baud rate and interval, and the selected index for parity, data bits, stop
            // bits and address.
            config.Add("baudRate", BaudRateComboBox.Text);
            config.Add("parity", ParityComboBox.SelectedIndex);

            config.Add("dataBits", DataBitsComboBox.SelectedIndex);

            //1 1.5 2 0 1
            //0 1 2 3 0
            //此方式不能实现对应关系

            config.Add("stopBits", StopBitsComboBox.SelectedIndex);

            config.Add("sendDataInterval", SendIntervalTextBox.Text);
            config.Add("address", DataAddressComboBox.SelectedIndex);
        }

        /// <summary>
        /// Returns false and leaves the controls untouched when Configuration.Read yields null.
        /// </summary>
        private bool LoadConfig()
        {
            Configuration reader = Configuration.Read(PathBootLoad);
            bool bLoadConfig = false;

            if (null != reader)
            {
                ReadConfig(reader);
                bLoadConfig = true;
            }
            return bLoadConfig;
        }


        /// <summary>
        /// Restores each control from the keys SaveConfig writes; InitAPP calls this once, after
        /// the port list and MCU list are filled.
        /// </summary>
        private void ReadConfig(Configuration config)
        {
            PortsComboBox.Text = config.GetString("com");
            BaudRateComboBox.Text = config.GetString("baudRate");
            ParityComboBox.SelectedIndex = config.GetInt("parity");
            DataBitsComboBox.SelectedIndex = config.GetInt("dataBits");
            StopBitsComboBox.SelectedIndex = config.GetInt("stopBits");
            // 数据每包间隔
            SendIntervalTextBox.Text = config.GetString("sendDataInterval");
            //地址值
            DataAddressComboBox.SelectedIndex = config.GetInt("address");
        }

        #region 二维数组复制

        /// <summary>
        /// 深度复制数据，防止直接复制导致清空数据后原数据丢失
        /// </summary>
        /// <param name="List"></param>
        /// <returns></returns>
        public static List<List<byte>> Clone(List<List<byte>> List)
        {
            // Copies every inner list, so framing SendDataAll2Bytes in place cannot alter
            // FileReadAll2Bytes; a null inner list stays null.
            return List.Select(item => item == null ? null : new List<byte>(item)).ToList();
        }
        #endregion
        #region 其他数据转换
        /// <summary>
        /// Gives two uppercase hex digits with a 0x prefix; for example, 10 becomes 0x0A.
        /// </summary>
        private string Byte1ToHex(byte byteData)
        {
            return "0x" + Convert.ToString(byteData, 16).ToUpper().PadLeft(2, '0');
        }

        /// <summary>
        /// Writes each byte as two uppercase hex digits followed by a space, so 0x55 and 0xC1 give
        /// 55 C1 with a trailing space.
        /// </summary>
        private string BytesToHex(List<byte> bytesBuffer)
        {
            string temps = "";
            foreach (byte t in bytesBuffer)
            {
                temps = temps + Convert.ToString(t, 16).ToUpper().PadLeft(2, '0') + " ";
            }
            return temps;
        }


        /// <summary>
        /// Returns the low two bytes of the value, high byte first; GetSUMCheck relies on this to
        /// form its two-byte checksum.
        /// </summary>
        private List<byte> Int64ToBytesBig(Int64 DECValue)
        {
            return Int64ToBytes(DECValue, 2, ByteEndianMode.BigEndian);
        }

        // 如果 NumLength 比 Int64 类型大小要小。则抛弃高位字节。反之则会抛异常。
        // NumLength 的值至少为 1，比如说 0x01 转换为 Hex 字节数组的结果为 01。最大不会超过 8 的。
        // 如果不抛弃高位字节则会抛异常，参数超出范围
        private List<byte> Int64ToBytes(Int64 DECValue, byte NumLength, ByteEndianMode byteEndianMode)
        {
            // Takes the low NumLength bytes in little-endian order, then reverses them for
            // big-endian. For example, 0x1234 with length 2 gives 34 12 and then 12 34.
            List<byte> data = new List<byte>();
            // A length above 8 skips this block and returns an empty list; a length of 0 also
            // yields an empty list.
            if (NumLength <= 8)
            {
                data = BitConverter.GetBytes(DECValue).ToList();
                // Converting to little-endian first makes GetRange(0, NumLength) pick the
                // low-order bytes whatever the host byte order.
                if (!BitConverter.IsLittleEndian)
                {
                    data.Reverse();
                }
                data = data.GetRange(0, NumLength);
                if (byteEndianMode == ByteEndianMode.BigEndian)
                {
                    data.Reverse();
                }
            }
            return data;
        }
        #endregion
        /// <summary>
        /// ClosePort stops the timers and the worker before the settings are saved; settings are
        /// saved even when the port was never opened.
        /// </summary>
        private void MainWindow_OnClosed(object sender, EventArgs e)
        {
            if (SerialPortB.IsOpen)
            {
                ClosePort();
            }
            SaveConfig();
        }
        // 当UI界面加载完成后，添加钩子，以便检测USB端口
        private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            // The window handle exists only after loading, so the WM_DEVICECHANGE hook is added
            // here.
            if (PresentationSource.FromVisual(this) is HwndSource source)
            {
                source.AddHook(DeviceChanged);
            }
        }
        /// <summary>
        /// Opening requires a selected model and an integer interval; it resets the C1 counter and
        /// the step, starts C1 polling, locks the port settings and enables the boot button.
        /// </summary>
        private void OpenClosePortButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (SerialPortB.IsOpen)
            {
                if (ClosePort())
                {
                    this.OpenClosePortButton.Content = "打开";
                    //告诉串口已经关闭成功 修改列表
                    this.SetSerialPortIsEnabled(true);
                }
            }
            else
            {
                if(SelectedMCU.name == null)
                {
                    MessageBox.Show("请选择MCU型号");
                    return;
                }
                if (!int.TryParse(this.SendIntervalTextBox.Text.Trim(), out _))
                {
                    MessageBox.Show("请输入正确的发送间隔");
                    return;
                }
                if (OpenPort())
                {
                    this.OpenClosePortButton.Content = "关闭";
                    C1Count = 0;
                    stepNum = 0;
                    AutoSerialPortWrite();
                    this.SetSerialPortIsEnabled(false);
                    this.ElecBootloader.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Replaces C1 polling with A1 polling at the same interval; it acts only while the port is
        /// open.
        /// </summary>
        private void ClickElecBootloader(object sender, RoutedEventArgs e)
        {
            //防止就烧录数据了，再次发BootLoad数据，由此判断
            if (SerialPortB.IsOpen)
            {
                StartAutoSendBootTimer(Interval);
                ElecBootloader.IsEnabled = false;
                StopAutoSendDataTimer();
            }
        }
        #region 窗口控件响应函数

        /// <summary>
        /// 查找按钮事件
        /// </summary>
        /// <param name="sender">调用者</param>
        /// <param name="e">RoutedEventArgs</param>
        private void FindPortButton_OnClick(object sender, RoutedEventArgs e)
        {
            FindPorts();
        }
        /// <summary>
        /// One dialog is passed to both calls so ReadFile uses the name picked in OpenFile; a
        /// cancelled dialog leaves an empty name, and ReadFile then parses nothing.
        /// </summary>
        private void OpenHexButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            ProgramRichTextBox.Document.Blocks.Clear();
            OpenFile(FileType.hex, openFileDialog);
            ReadFile(FileType.hex, openFileDialog);
        }

        private void OpenibjButton_OnClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            ProgramRichTextBox.Document.Blocks.Clear();
            OpenFile(FileType.ibj, openFileDialog);
            ReadFile(FileType.ibj, openFileDialog);
        }

        /// <summary>
        /// 发送按钮事件
        /// </summary>
        /// <param name="sender">调用者</param>
        /// <param name="e">RoutedEventArgs</param>
        private void DownloadButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!SerialPortB.IsOpen)
            {
                this.Alert("请先打开串口！");
                return;
            }

            if (ProgramRichTextBox.Document.Blocks.Count != 0)
            {
                // The framed packets are rebuilt from FileReadAll2Bytes on every click, so
                // repeated downloads always start from unframed data.
                GetSendDataBytes();
            }
            else
            {
                this.SendDataAll2Bytes.Clear();
                this.Alert("请先打开文件！");
            }

            // Clears failures left over from the handshake, so A0 retries start counting from
            // zero.
            ReceiveErrorNum = 0;
            // The transfer itself starts only when the device acknowledges A0: ReceiveDataDecodeA0
            // then calls StartProgressBar, which does nothing if the packet list is empty.
            SendDataA0();
        }

        private void ClearProgramDataButton_OnClick(object sender, RoutedEventArgs e)
        {
            ProgramRichTextBox.Document.Blocks.Clear();
        }
        private void ClearStatusButton_OnClick(object sender, RoutedEventArgs e)
        {
            StatusRichTextBox.Document.Blocks.Clear();
        }

        /// <summary>
        /// Logs True or False depending on whether the program box holds any content.
        /// </summary>
        private void TestButton_OnClick(object sender, RoutedEventArgs e)
        {
            bool result = ProgramRichTextBox.Document.Blocks.Count != 0;
            this.Message(result.ToString());
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the PDF from the current directory with its default viewer; any failure is
                // ignored.
                Process.Start("BootLoad帮助文档.pdf");
            }
            catch { }
        }

        private void VersionButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("当前版本号：" + Version);
        }

        #endregion


        #region hex文件读取、编写

        /// <summary>
        /// Sets the filter for the chosen type and records in IsOpenFileRight whether a file name
        /// came back. The dialog's return value is not checked, only the file name.
        /// </summary>
        private void OpenFile(FileType fileType, OpenFileDialog openFileDialog)
        {
            string filter = "";
            if (fileType == FileType.hex)
            {
                filter = "hex文件(*.hex)|*.hex";
            }
            if (fileType == FileType.ibj)
            {
                filter = "ibj文件(*.ibj)|*.ibj";
            }

            openFileDialog.Filter = filter;

            openFileDialog.ShowDialog();
            if (openFileDialog.FileName == "")
            {
                Alert("未选择文件，无法读取！");
                IsOpenFileRight = false;
                Error("打开文件失败！");
            }
            else
            {
                IsOpenFileRight = true;
                Message("成功打开文件：" + openFileDialog.FileName);
            }
        }

        /// <summary>
        /// Reads the whole file into readFileDataListByte in 3072-byte pieces, parses it by type,
        /// and shows the listing only when readHexFileSuccess is true.
        /// </summary>
        private void ReadFile(FileType fileType, OpenFileDialog openFileDialog)
        {
            // Cleared first, so a cancelled dialog leaves no bytes from an earlier file.
            readFileDataListByte.Clear();
            byte[] bytesArray = new byte[3072];
            if (IsOpenFileRight)
            {
                {
                    using (MemoryStream memStream = new MemoryStream())
                    {
                        using (FileStream fileStream = new FileStream(openFileDialog.FileName, FileMode.Open,
                            FileAccess.Read))
                        {
                            int readLength;
                            while ((readLength = fileStream.Read(bytesArray, 0, bytesArray.Length)) > 0)
                            {
                                memStream.Write(bytesArray, 0, readLength);
                            }

                            readFileDataListByte = memStream.ToArray().ToList();
                        }
                    }
                }

                StringBuilder stringBuilder = new StringBuilder(983025);
                if (readFileDataListByte != null)
                {
                    switch (fileType)
                    {
                        case FileType.hex:
                            ReadHexFile(stringBuilder);
                            break;
                        case FileType.ibj:
                            ReadIbjFile(stringBuilder);
                            break;
                        default:
                            break;
                    }
                    if (readHexFileSuccess)
                        ProgramRichTextBox.AppendText(stringBuilder.ToString());
                }
            }
        }

        private void ReadHexFile(StringBuilder stringBuilder)
        {
            List<string> listStringHexLine = new List<string>();
            List<string> listStringFileReadList = new List<string>();

            // Every address is reset to 0xFF, so bytes from an earlier file cannot leak into this
            // one.
            ResetHexData();
            IsReadRight = false;
            listStringFileReadList = Encoding.UTF8.GetString(readFileDataListByte.ToArray()).Replace(":", "").Replace("\r", "").Split('\n').ToList();
            for (int index = 0; index < listStringFileReadList.Count; index++)
            {
                string stringName = listStringFileReadList[index];
                // 跳过空行
                if (string.IsNullOrWhiteSpace(stringName)) continue;
                // Example: 0300300002337A1E splits into 03 00 30 00 02 33 7A 1E, meaning length 3,
                // address 0x0030 and type 00. The data 02 33 7A is stored at 0x30 to 0x32, and the
                // final pair is not used.
                listStringHexLine = StringSplitByNum(stringName, 2);
                // Data is stored before the record type is checked, so a rejected record's bytes
                // are already in listHexData when the error is reported.
                HexToBin(listStringHexLine);
                // Index 3 is the record type.
                string stringDataType = listStringHexLine[3];
                // The comparison is exact and case-sensitive; a lowercase end line reaches the
                // type check as type 01 and is reported as an error.
                if (stringName.Equals("00000001FF"))
                {
                    IsReadRight = true;
                    break;
                }

                if (!stringDataType.Equals("00"))
                {
                    ReadHexError(index, stringDataType);
                    return;
                }
            }

            // A file with no end record shows nothing, because GetHexDataValue is never reached.
            if (IsReadRight)
            {
                GetHexDataValue(stringBuilder);
            }
        }

        /// <summary>
        /// Treats everything after the first 122 bytes as a raw image starting at address 0, one
        /// byte per address. RemoveRange throws on a file shorter than 122 bytes, and the loop
        /// needs at least 65536 bytes after them.
        /// </summary>
        private void ReadIbjFile(StringBuilder stringBuilder)
        {
            int indexOfInfo = 122;
            readFileDataListByte.RemoveRange(0, indexOfInfo);
            for (int index = 0; index < listHexData.Count; index++)
            {
                byte byteGetData = readFileDataListByte[index];
                HexData hexData = new HexData();
                hexData.address = index;
                hexData.value = byteGetData;
                listHexData[index] = hexData;                
            }
            GetHexDataValue(stringBuilder);
        }

        /// <summary>
        /// Turns listHexData into the text listing and the 128-byte chunks. It rejects the image if
        /// any of the first 3072 addresses is not 0xFF. Otherwise it walks from the start address
        /// in the combo box, collecting bytes until 32 blank bytes in a row follow the first
        /// non-blank byte.
        /// </summary>
        public void GetHexDataValue(StringBuilder stringBuilder)
        {
            int dataAddress = GetDataAddress();
            bool isMCUFlashFinish = false; //若MCU Flash结束，则有32个（ReadMatchCount）ff，表示结束 退出循环
            bool isDataStart = false; //避免刷写数据前就检查到32个ff 跳出循环了
            List<byte> listByteHexData = new List<byte>(); //每128字节装一个数组

            int dataPacketSend = 3072;

            if (listHexData.Count < dataPacketSend) return;
            // Addresses 0 to 3071 must all be blank whatever the start address is; a single
            // programmed byte there rejects the file and leaves FileReadAll2Bytes unchanged.
            for (int index = 0; index < dataPacketSend; index++)
            {
                if (listHexData[index].value != 0xff)
                {
                    readHexFileSuccess = false;
                    ReadHexError3K();
                    return;
                }
            }
            // Example: with data at 0x1000 to 0x10FF and blanks after it, the window at 0x1100
            // covers 0x1100 to 0x111F, all 0xFF. The loop stops there with 256 bytes collected,
            // which makes two chunks of 128.
            for (int index = dataAddress; index < listHexData.Count; index++)
            {
                // 数据开始后，连续32个0xff表示文件结束
                if (isDataStart)
                {
                    // The window is checked at every address once data has begun, so blank gaps
                    // shorter than 32 bytes inside the program are kept and sent.
                    for (int matchIndex = 0; matchIndex < ReadMatchCount; matchIndex++)
                    {
                        // Addresses past 65535 count as blank (0xFF).
                        if (index + matchIndex < listHexData.Count && listHexData[index + matchIndex].value != 0xff)
                        {
                            isMCUFlashFinish = false;
                            break;
                        }

                        isMCUFlashFinish = true;
                    }
                }

                // If no non-blank byte is ever seen, this never fires: every byte up to 0xFFFF is
                // collected and no success message appears.
                if (isMCUFlashFinish)
                {
                    readHexFileSuccess = true;
                    ReadFileSucceed();
                    break;
                }

                byte byteValue = listHexData[index].value;
                //检测到非0xff数据，表示数据开始
                if (byteValue != 0xff) isDataStart = true;
                listByteHexData.Add(byteValue);
                string stringValue = Convert.ToString(byteValue, 16).ToUpper().PadLeft(2, '0');
                string stringHexAddress = Convert.ToString(index, 16).ToUpper().PadLeft(4, '0');
                // The first row starts at the start address even when that address is not a
                // multiple of 16, so the first row can be shorter than the rest.
                if (index == dataAddress)
                {
                    //在RichTextBox添加program文本行
                    stringBuilder.Append(stringHexAddress);
                    stringBuilder.Append("H: ");
                }
                else
                {
                    //每16个字节换行
                    if (index % 16 == 0)
                    {
                        stringBuilder.Append(appendContent);
                        stringBuilder.Append(stringHexAddress);
                        stringBuilder.Append("H: ");
                    }
                }

                stringBuilder.Append(stringValue);
                stringBuilder.Append(" ");
            }

            // Example: 300 collected bytes become chunks of 128, 128 and 44.
            FileReadAll2Bytes = ListByteSplitByNum(listByteHexData, ByteSplitNum);
        }

        // 将二级制代码装入一个List
        private void HexToBin(List<string> listStringHexLine)
        {
            List<string> listStringHexData = new List<string>();
            //Hex数据的个数
            int dataLength = 0;
            //Hex数据的开始地址
            int dataStartAddress = 0;
            //获取到的下一个地址
            int addressNext = 0;
            byte byteGetData = 0;

            //Hex数据的长度，一行数据的个数
            dataLength = Convert.ToInt32("0x" + listStringHexLine[0], 16);
            //Hex数据开始的地址，低字节地址
            dataStartAddress = Convert.ToInt32("0x" + listStringHexLine[1] + listStringHexLine[2], 16);
            // Pair 0 is the byte count and pairs 1 and 2 form the 16-bit address; the data starts
            // at pair 4. A line shorter than its declared count makes GetRange throw.
            listStringHexData = listStringHexLine.GetRange(4, dataLength);

            for (int index = 0; index < listStringHexData.Count; index++)
            {
                addressNext = dataStartAddress + index;
                byteGetData = Convert.ToByte("0x" + listStringHexData[index], 16); //将每个字节转化成16进制的数据，然后读到文件结束标志FF
                // The start address comes from a 16-bit field, so this stops only a record that
                // runs past 0xFFFF. For example, 16 bytes at 0xFFF8 keep 8 bytes and drop 8.
                if (addressNext > 65535) break; //超过64K地址范围，则跳出循环
                listHexData[addressNext] = new HexData() { address = addressNext, value = byteGetData }; //转化成指定格式的字典
            }
        }

        // 将字符串分割为字符串列表
        private List<string> StringSplitByNum(string stringName, int num)
        {
            // Cuts the string into pieces of num characters, with a shorter last piece when the
            // length is not a multiple of num. For example, ABCDE with 2 gives AB, CD and E, and
            // an empty string gives no pieces.
            List<string> listHexString = new List<string>();

            int stringLength = stringName.Length; //按字符串进行读取，即LL+AAAA+TT+DD以两位数为一个组合，所以长度除以2次
            if (stringLength % num == 0)
            {
                for (int index = 0; index < stringLength / num; index++)
                {
                    listHexString.Add(stringName.Substring(num * index, num));
                }
            }
            else
            {
                int remainNum = stringLength % num;
                for (int index = 0; index <= stringLength / num; index++)
                {
                    listHexString.Add(index != stringLength / num
                        ? stringName.Substring(num * index, num)
                        : stringName.Substring(num * index, remainNum));
                }
            }

            return listHexString;
        }

        /// <summary>
        /// Splits bytes the same way; GetRange returns new lists, so the chunks do not share
        /// storage with the source list.
        /// </summary>
        private List<List<byte>> ListByteSplitByNum(List<byte> listByteName, int num)
        {
            List<List<byte>> tempListList = new List<List<byte>>();

            List<byte> listBytePart = new List<byte>();

            int byteLength = listByteName.Count;
            if (byteLength % num == 0)
            {
                for (int index = 0; index < byteLength / num; index++)
                {
                    listBytePart = listByteName.GetRange(num * index, num);
                    tempListList.Add(listBytePart);
                }
            }
            else
            {
                int remainNum = byteLength % num;
                for (int index = 0; index <= byteLength / num; index++)
                {
                    listBytePart = index != byteLength / num
                        ? listByteName.GetRange(num * index, num)
                        : listByteName.GetRange(num * index, remainNum);
                    tempListList.Add(listBytePart);
                }
            }

            return tempListList;
        }

        /// <summary>
        /// Text such as 1000H becomes 0x1000; text that is not hex makes Convert.ToInt32 throw.
        /// </summary>
        private int GetDataAddress()
        {
            string stringTemp = DataAddressComboBox.Text.Replace("H", "");
            return Convert.ToInt32("0x" + stringTemp, 16);
        }

        /// <summary>
        /// 设定地址与对应数据
        /// </summary>
        private void InitListHexData()
        {
            // Must run before any file is read, because ResetHexData and HexToBin assign entries
            // by index and never add them.
            for (int address = 0; address <= 65535; address++)
            {
                listHexData.Add(new HexData() { address = address, value = 0xff });
            }
        }

        private void ResetHexData()
        {
            for (int addressIndex = 0; addressIndex <= 65535; addressIndex++)
            {
                listHexData[addressIndex] = new HexData() { address = addressIndex, value = 0xff };
            }
        }

        private void ReadFileSucceed()
        {
            Information("文件读取完成。");
            Message("成功读取文件。 ");
        }

        private void ReadHexError3K()
        {
            MessageBox.Show("读取文件失败!非正确格式Hex文件");
            Error("读取文件失败!非正确格式Hex文件");
        }

        //已解析数据类型00的hex文件，其它数据类型为特殊功能的hex文件 故暂不考虑。
        private void ReadHexError(int index, string stringDataType)
        {
            StringBuilder infoString = new StringBuilder(200);
            StringBuilder infoString1 = new StringBuilder(200);

            IsReadRight = false;
            infoString.Append("警告：解码hex文件时出错！");
            infoString.Append("Hex文件首次出错为第 ");
            // The index counts every split line, including the skipped blank ones, so index + 1 is
            // the one-based line number in the file.
            infoString.Append(index + 1);
            infoString.Append(" 行，其数据类型为 ");
            infoString.Append(stringDataType);
            infoString.Append(" 。");
            Alert(infoString.ToString());

            infoString1.Append(" Hex文件首次出错为第 ");
            infoString1.Append(index + 1);
            infoString1.Append(" 行，其数据类型为 ");
            infoString1.Append(stringDataType);
            infoString1.Append(" 。");
            Error("读取文件失败!" + infoString1.ToString());
        }

        #endregion


        #region 串口烧写数据发送

        /// <summary>
        /// Sends the fixed C1 frame at the combo box baud rate and counts the attempt. It is called
        /// once when the port opens and then on every AutoSendDataTimer tick until C1 is
        /// acknowledged.
        /// </summary>
        private bool SendDataC1()
        {
            ConfigureBaudRate(GetSelectedBaudRate());
            stepNum = 0;
            List<byte> sendDataAll2Bytes = new List<byte>() { 0xAA, 0xC1, 0x00, 0x00, 0x00, 0xA9, 0xDA }; //发送C1数据的帧格式 校验码权重1应为DA
            bool result = SerialPortWrite(sendDataAll2Bytes);
            ReceiveC1Error();
            return result;
        }

        /// <summary>
        /// A1 and A0 frames share one layout: 0xAA, the command, the three model bytes, three zero
        /// bytes, then the CRC high and low bytes, 10 bytes in all. AutoSendBootTimer repeats A1,
        /// and ReceiveA1Error retries it.
        /// </summary>
        private bool SendDataA1()
        {
            stepNum = 1;
            ConfigureBaudRate(privateBaudRate);
            List<byte> sendDataAll2Bytes = new List<byte>() { 0xAA, 0xA1, SelectedMCU.MCU_Class, SelectedMCU.MCU_SubClass, SelectedMCU.MCU_ThirdClass, 0x00, 0x00, 0x00 }; //发送A1数据的帧格式
            List<byte> tempListBytes = GetCRC16Result(sendDataAll2Bytes);
            // The CRC list is little-endian, so adding element 1 and then element 0 puts the high
            // byte first on the wire.
            sendDataAll2Bytes.Add(tempListBytes[1]);
            sendDataAll2Bytes.Add(tempListBytes[0]);

            return SerialPortWrite(sendDataAll2Bytes);
        }

        /// <summary>
        /// The download button sends this once and ReceiveA0Error sends it up to three more times;
        /// its acknowledgement moves stepNum to 2 and starts the transfer.
        /// </summary>
        private bool SendDataA0()
        {
            stepNum = 1;
            ConfigureBaudRate(privateBaudRate);

            List<byte> sendDataAll2Bytes = new List<byte>() { 0xAA, 0xA0, SelectedMCU.MCU_Class, SelectedMCU.MCU_SubClass, SelectedMCU.MCU_ThirdClass, 0x00, 0x00, 0x00 }; //发送A0数据的帧格式
            List<byte> tempListBytes = GetCRC16Result(sendDataAll2Bytes);
            sendDataAll2Bytes.Add(tempListBytes[1]);
            sendDataAll2Bytes.Add(tempListBytes[0]);

            return SerialPortWrite(sendDataAll2Bytes);
        }

        /// <summary>
        /// 发送烧录数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SendDataOrderCx(object sender, DoWorkEventArgs e)
        {
            //e.Argument将序列传输到sender，此处为：数据发送的包数量
            int dataPacketMax = (int)e.Argument;
            // Runs on the worker thread and sends packets strictly in order. Each packet is
            // written and followed by an Interval pause, and the loop moves on only after the UI
            // thread has recorded that packet's reply in IsReceiveOrderCx.
            for (int index = 0; index < dataPacketMax; index++)
            {
                if (backgroundWorker.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }

                SetProgressBarPercentage(sender, index, dataPacketMax);
                SerialPortWrite(SendDataAll2Bytes[index]);
                Delay(Interval);
                // Busy-waits with no timeout; if no reply ever arrives, only a cancellation from
                // ClosePort, LosePort or ProgressBarCancel ends the wait.
                if (IsReceiveOrderCx[index] == C2State.FlashWait)
                {
                    do
                    {
                        if (backgroundWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }
                    } while (IsReceiveOrderCx[index] == C2State.FlashWait);
                }

                IsC2Send = true;
                // Each failure reply sets IsC2Send, which allows one resend. The fourth failure
                // resets the counter and cancels the worker, and the next pass sees
                // CancellationPending and returns.
                if (IsReceiveOrderCx[index] == C2State.Error)
                    while (true)
                    {
                        if (backgroundWorker.CancellationPending)
                        {
                            e.Cancel = true;
                            return;
                        }

                        // Example: failures 1 to 3 each trigger one resend; on failure 4 nothing
                        // more is sent and the download is cancelled.
                        if (ReceiveErrorNum < 4 && IsC2Send)
                        {
                            SerialPortWrite(SendDataAll2Bytes[index]);
                            Delay(Interval);
                            IsC2Send = false;
                        }

                        if (IsReceiveOrderCx[index] == C2State.Right) break;
                        if (ReceiveErrorNum == 4)
                        {
                            ReceiveErrorNum = 0;
                            ProgressBarCancel();
                        }
                    }
            }
        }

        private void GetSendDataBytes()
        {
            // Frames each chunk as 0xAA, 0xC2, the packet number high and low, the length, 128
            // data bytes, and the CRC high and low, 135 bytes in all. C3 and C4 frames with no
            // data are then appended.
            SendDataAll2Bytes = Clone(FileReadAll2Bytes);

            //装包
            for (int i = 0; i < SendDataAll2Bytes.Count; i++)
            {
                byte DataLength = (byte)SendDataAll2Bytes[i].Count;
                // Short chunks are padded with 0xFF, so the length byte is always 128 when this
                // loop ends.
                for (; DataLength < ByteSplitNum; DataLength++)
                {
                    SendDataAll2Bytes[i].Add(0xFF); //补齐长度至sendDataAll2ByteS[i][4]数值
                }

                SendDataAll2Bytes[i].Insert(0, 0xAA); //插入帧头
                SendDataAll2Bytes[i].Insert(1, 0xC2); //插入功能字节
                // Packet numbers start at 1. On a little-endian host element 1 is the high byte,
                // so packet 300 is sent as 01 2C.
                byte[] packageIndex = BitConverter.GetBytes(i + 1);
                SendDataAll2Bytes[i].Insert(2, packageIndex[1]); //插入数据包序号
                SendDataAll2Bytes[i].Insert(3, packageIndex[0]);
                SendDataAll2Bytes[i].Insert(4, DataLength); //插入数据长度
                // The CRC covers the five header bytes and the 128 data bytes.
                List<byte> tempByteList = GetCRC16Result(SendDataAll2Bytes[i]);
                SendDataAll2Bytes[i].Add(tempByteList[1]); //插入校验
                SendDataAll2Bytes[i].Add(tempByteList[0]);
            }

            // Runs for 0xC3 and then 0xC4. C3 is added before C4 computes its number, so with N
            // data packets C3 carries N + 1 and C4 carries N + 2; each is a 7-byte frame.
            for (byte index = 0xC3; index < 0xC5; index++)
            {
                List<byte> tempListdata = new List<byte>();
                tempListdata.Add(0xAA); //插入帧头
                tempListdata.Add(index); //插入功能字节
                byte[] packageIndex = BitConverter.GetBytes(SendDataAll2Bytes.Count + 1);
                tempListdata.Add(packageIndex[1]); //插入数据包序号
                tempListdata.Add(packageIndex[0]);
                tempListdata.Add(0x00); //插入数据长度
                List<byte> tempByteList = GetCRC16Result(tempListdata);
                tempListdata.Add(tempByteList[1]); //插入校验
                tempListdata.Add(tempByteList[0]);
                SendDataAll2Bytes.Add(tempListdata);
            }

            // Every packet starts in FlashWait, which the worker treats as waiting for a reply.
            InitIsReceiveOrderCx();
        }
        #endregion
        #region 校验函数 SUM and CRC16

        //用于计算烧录hex文件的CRC16校验
        private List<byte> GetCRC16Result(List<byte> listByteName)
        {
            // Uses polynomial 0x1021 with a starting value of zero.
            return GetCRC16Result(listByteName, 0x1021);
        }

        //获取指定数据CRC16校验值
        private List<byte> GetCRC16Result(List<byte> listByteName, int polynome)
        {
            // Processes each bit, most significant first. Bits above 16 are never cleared, but
            // shifts only move left, so they never reach the low 16 bits that callers read through
            // elements 0 and 1.
            int crc = 0;
            for (int i = 0; i < listByteName.Count; i++)
            {
                crc ^= listByteName[i] << 8;
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 0x8000) == 0x8000)
                        crc = (crc << 1) ^ polynome;
                    else
                        crc = crc << 1;
                }
            }
            // 芯片是小端存储，固低位在前，(byte)crc高位在后
            return BitConverter.GetBytes(crc).ToList();
        }

        // region值比较与Data处理
        /// <summary>
        /// 从下位机接受的数据的是否正确判断及数据处理
        /// </summary>
        /// <param name="recvBuffer"></param>
        public void ReceiveDataDecode(List<byte> recvBuffer)
        {
            // Runs on the UI thread, called from ReceivedDataHandler. Frames shorter than 5 bytes,
            // or not starting with 0x55, are ignored without any message.
            if (recvBuffer.Count >= 5)
            {
                byte functionCode = recvBuffer[1];
                byte receiveData = recvBuffer[2];
                // The default layout is 5 bytes: header, function, status, and a two-byte sum over
                // the first three bytes. An 8-byte frame carries three model bytes, and its sum
                // covers the first six.
                List<byte> receiveGetCRC = recvBuffer.GetRange(3, 2); //获取校验码数据
                // Example: 55 C1 06 sums to 0x011C, so bytes 3 and 4 must be 01 1C for the reply
                // to be accepted.
                List<byte> GetCRC = GetSUMCheck(recvBuffer.GetRange(0, 3));
                if (recvBuffer.Count == 8)
                {
                    receiveGetCRC = recvBuffer.GetRange(6, 2); //获取校验码数据
                    GetCRC = GetSUMCheck(recvBuffer.GetRange(0, 6));
                }

                if (recvBuffer[0] == 0x55)
                {
                    bool IsError = false;
                    if (receiveGetCRC.SequenceEqual(GetCRC))
                    {
                        if (functionCode == 0xC1)
                        {
                            ReceiveDataDecodeC1(receiveData);
                        }
                        else if (functionCode == 0xA1)
                        {
                            //判断型号
                            List<byte> ReceiveMcuType = recvBuffer.GetRange(3, 3); //获取型号字节数据
                            // A failure status from ReceiveDataDecodeA1 triggers a resend. A model
                            // mismatch returns true, so it is not retried.
                            IsError = !ReceiveDataDecodeA1(receiveData,ReceiveMcuType);//接收到的点码正确

                            ReceiveA1Error(IsError);
                        }
                        else if (stepNum == 1 && functionCode == 0xA0)
                        {
                            //判断型号
                            List<byte> ReceiveMcuType = recvBuffer.GetRange(3, 3); //获取型号字节数据
                            // A0 is decoded only in step 1; an A0 reply at a later step falls
                            // through to ReceiveDataDecodeOrderCx, which ignores any code other
                            // than C2, C3 and C4.
                            IsError = !ReceiveDataDecodeA0(receiveData,ReceiveMcuType);//接收到的点码正确

                            ReceiveA0Error(IsError);
                        }
                        else
                        {
                            // All other function codes, including C2, C3 and C4, are matched
                            // against the packet position held in stepNum.
                            ReceiveDataDecodeOrderCx(functionCode, receiveData);
                        }
                    }
                    else
                    {
                        // A checksum mismatch is only reported; no packet state changes, so a
                        // packet that is waiting stays in FlashWait.
                        IsError = true;
                        if (functionCode == 0xC1)
                        {
                            this.Message("校验码不正确");
                            this.Alert("校验码不正确错误代码：" + ErrorCode.ReceiveCheckErrorC1);
                        }
                        else if (functionCode == 0xA1)
                        {
                            this.Message("校验码不正确");
                            this.Alert("校验码不正确错误代码：" + ErrorCode.ReceiveCheckErrorA1);

                        }
                        else if (stepNum == 1 && functionCode == 0xA0)
                        {
                            this.Message("校验码不正确");
                            this.Alert("校验码不正确错误代码：" + ErrorCode.ReceiveCheckErrorA0);

                        }
                        else if (functionCode == 0xC2)
                        {
                            this.Message("校验码不正确");
                            this.Alert("校验码不正确错误代码：" + ErrorCode.ReceiveCheckErrorC2);
                        }
                        else if (functionCode == 0xC3)
                        {
                            this.Message("校验码不正确");
                            this.Alert("校验码不正确错误代码：" + ErrorCode.ReceiveCheckErrorC3);
                        }
                        else if (functionCode == 0xC4)
                        {
                            this.Message("校验码不正确");
                            this.Alert("校验码不正确错误代码：" + ErrorCode.ReceiveCheckErrorC4);
                        }


                    }
                }
            }
        }

        private void ReceiveDataDecodeOrderCx(byte ID, byte ReceiveData)
        {
            // stepNum 2 maps to packet 0. With N data packets the list holds N + 2 frames:
            // positions 0 to N - 1 accept only C2, position N only C3, and position N + 1 only C4;
            // a reply with the wrong code for the current position is dropped. For N = 3, stepNum
            // 2 to 4 expect C2, 5 expects C3 and 6 expects C4.
            int index = stepNum - 2;
            int sendDataAllCount = SendDataAll2Bytes.Count;
            if (index >= 0 && index < sendDataAllCount - 2)
            {
                if (ID == 0xC2)
                {
                    ReceiveDataDecodeC2(ReceiveData, index);
                }
            }
            if (index == sendDataAllCount - 2)
            {
                if (ID == 0xC3)
                {
                    ReceiveDataDecodeC3(ReceiveData);
                }
            }
            if (index == sendDataAllCount - 1)
            {
                if (ID == 0xC4)
                {
                    ReceiveDataDecodeC4(ReceiveData);
                }
            }
        }

        // C1应答
        private void ReceiveDataDecodeC1(byte ReceiveData)
        {
            // C1是每隔1ms发一次，给MCU判断波特率
            if (ReceiveData == ReceiveSucceed)
            {
                // Stops C1 polling and moves to step 1, where A0 and A1 replies are accepted.
                StopAutoSendDataTimer();
                stepNum = 1;
                this.Message("设备已连接。");
                this.Information("设备已连接。");
                ElecBootloader.IsEnabled = false;

            }
            else if (ReceiveData == ReceiveFail)
            {
                // Statuses other than acknowledge and failure are ignored, and C1 polling
                // continues.
                Alert("设备连接失败，错误代码：" + ErrorCode.ReceiveAnErrorC1);
            }
        }

        // A1应答
        private bool ReceiveDataDecodeA1(byte ReceiveData, List<byte> ReceiveMcuType)
        {
            // Returns true on any acknowledge, even when the model does not match, so the caller's
            // retry path runs only for other statuses; a mismatch closes the port instead.
            bool IsOpenReceiveData = false;
            if (ReceiveData == ReceiveSucceed)
            {
                StopAutoSendBootTimer();
                stepNum = 1;
                IsOpenReceiveData = true; 
                if (ReceiveMcuType[0] != SelectedMCU.MCU_Class||
                    ReceiveMcuType[1] != SelectedMCU.MCU_SubClass||
                    ReceiveMcuType[2] != SelectedMCU.MCU_ThirdClass)
                {
                    // Closes without the usual status text and unlocks the port settings; the boot
                    // timer was already stopped above.
                    ClosePortNoInfo();
                    this.Message("MCU型号选择有误，错误代码：" + ErrorCode.ReceiveMCU);
                    this.Alert("MCU型号选择有误错误代码：" + ErrorCode.ReceiveMCU);
                    return IsOpenReceiveData;
                }
                this.Message("上电Boot成功");
                this.Information("设备上电Boot成功。");
            }
            return IsOpenReceiveData;
        }
        // A0应答
        private bool ReceiveDataDecodeA0(byte ReceiveData,List<byte> ReceiveMcuType)
        {
            // Same rule as for A1: true on acknowledge, false otherwise.
            bool IsOpenReceiveData = false;
            if (ReceiveData == ReceiveSucceed)
            {
                IsOpenReceiveData = true;
                // With stepNum at 2, the first C2 reply maps to packet 0 in
                // ReceiveDataDecodeOrderCx.
                stepNum = 2;
                if (ReceiveMcuType[0] != SelectedMCU.MCU_Class ||
                    ReceiveMcuType[1] != SelectedMCU.MCU_SubClass ||
                    ReceiveMcuType[2] != SelectedMCU.MCU_ThirdClass)
                {
                    ClosePortNoInfo();
                    this.Message("MCU型号选择有误，错误代码：" + ErrorCode.ReceiveMCU);
                    this.Alert("MCU型号选择有误错误代码：" + ErrorCode.ReceiveMCU);
                    return IsOpenReceiveData;
                }
                this.Message("设备进入BootLoad状态成功，开始下载。");
                // Starts the worker that sends the packets; this is the only call that starts the
                // transfer.
                StartProgressBar();
            }
            return IsOpenReceiveData;
        }

        private bool ReceiveDataDecodeC2(byte ReceiveData, int index)
        {
            // The result is always false; the outcome is kept in IsReceiveOrderCx, ReceiveErrorNum
            // and stepNum.
            bool IsOpenReceiveData = false;
            if (ReceiveData == ReceiveSucceed)
            {
                IsReceiveOrderCx[index] = C2State.Right;
                ReceiveErrorNum = 0;
                // Advancing stepNum makes the next reply map to the next position; this is how C3
                // and then C4 are reached after the last C2.
                stepNum++;
                return IsOpenReceiveData;
            }

            // Any other status leaves the packet in FlashWait, so the worker keeps waiting.
            if (ReceiveData == ReceiveFail)
            {
                IsReceiveOrderCx[index] = C2State.Error;
                ReceiveErrorNum++;
                IsC2Send = true;
                Alert("数据应答失败，错误代码：" + ErrorCode.ReceiveAnErrorC2);
            }

            return IsOpenReceiveData;
        }

        //应答C3获取数据长度
        private bool ReceiveDataDecodeC3(byte ReceiveData)
        {
            // C3 and C4 replies reuse the C2 bookkeeping at the last two positions.
            int index = SendDataAll2Bytes.Count - 2;
            return ReceiveDataDecodeC2(ReceiveData, index);
        }
        //应答C4获取数据和
        private bool ReceiveDataDecodeC4(byte ReceiveData)
        {
            int index = SendDataAll2Bytes.Count - 1;
            return ReceiveDataDecodeC2(ReceiveData, index);
        }
        #endregion
        #region 发送数据对应的接收反馈错误数据处理

        /// <summary>
        /// 进入C1接收错误统计和提示处理
        /// </summary>
        private void ReceiveC1Error()
        {
            // Counts every C1 sent, whether acknowledged or not; with a 100 ms interval the alert
            // appears about every 500 ms until the device answers.
            C1Count++; //统计C1接收错误的次数
            if (C1Count > 0 && C1Count % 5 == 0)
            {
                Alert("连接失败，请检查设备后重试！错误代码：" + ErrorCode.ReceiveC1);
            }

        }
        private void ReceiveA1Error(bool IsError)
        {
            // Acts only in step 1. Failures 1 to 3 each resend A1 at once, and failure 4 resets
            // the count to 0 and reports instead of resending.
            if (stepNum == 1 & IsError)
            {
                ReceiveErrorNum++; //进入不断错误接收统计和处理状态
                if (ReceiveErrorNum > 0 && ReceiveErrorNum < 4)
                {
                    SendDataA1(); //小于4次重发数据，等于4作提示处理
                }

                if (ReceiveErrorNum == 4)
                {
                    stepNum = 1;
                    ReceiveErrorNum = 0;
                    Error("设备进入上电BootLoad状态失败，请重试。错误代码" + ErrorCode.ReceiveAnErrorA1);
                    Alert("设备进入上电BootLoad状态失败! 错误代码" + ErrorCode.ReceiveAnErrorA1);
                }
            }
        }

        private void ReceiveA0Error(bool IsError)
        {
            // Same scheme for A0: after the button's A0, up to three resends follow; failure 4
            // resets the counter and reports.
            if (stepNum == 1 & IsError)
            {
                ReceiveErrorNum++; //进入不断错误接收统计和处理状态
                if (ReceiveErrorNum > 0 && ReceiveErrorNum < 4)
                {
                    SendDataA0(); //小于4次重发数据，等于4作提示处理
                }

                if (ReceiveErrorNum == 4)
                {
                    stepNum = 1;
                    ReceiveErrorNum = 0;
                    Error("设备进入BootLoad状态失败，请重试。错误代码：" + ErrorCode.ReceiveAnErrorA0);
                    Alert("设备进入BootLoad状态失败! 错误代码：" + ErrorCode.ReceiveAnErrorA0);
                }
            }
        }
        #endregion
        #region 数据转换和解析函数
        //总和校验获取函数
        private List<byte> GetSUMCheck(List<byte> listByteData)
        {
            //指令和校验
            int sum = 0;
            // A plain sum of the bytes, reduced to its low 16 bits and returned high byte first by
            // Int64ToBytesBig.
            foreach (byte t in listByteData)
            {
                sum += t;
            }
            return Int64ToBytesBig(sum);
        }

        private int GetSendAllDataCount()
        {
            // Position of the last C2 packet, because C3 and C4 occupy the final two entries.
            int index = SendDataAll2Bytes.Count - 3;
            // Every C2 frame is 135 bytes and C3 and C4 add 7 each, so the total is N times 135
            // plus 14; for N = 3, that is 2 times 135 plus (135 + 14) = 419.
            return index * 135 + (SendDataAll2Bytes[index].Count + 14);
        }

        private void InitIsReceiveOrderCx()
        {
            // Cleared and refilled so its length always matches SendDataAll2Bytes.
            IsReceiveOrderCx.Clear();
            for (int index = 0; index < SendDataAll2Bytes.Count; index++)
            {
                IsReceiveOrderCx.Add(C2State.FlashWait);
            }
        }
        // 读取MCU列表
        private void ReadParseXml()
        {
            // 定义一个XmlDocument对象
            XmlDocument xmlDoc = new XmlDocument();
            // The path is relative and resolves against the current directory. Each child of
            // MCU_TypeSetting becomes one MCUType, and byte.Parse reads the class values as
            // decimal text.
            xmlDoc.Load("./MCU_TYPEDATA.xml");//加载同级目录下的MCU_TYPEDATA.xml文件
            foreach (XmlNode mcuNode in xmlDoc.SelectSingleNode("MCU_TypeSetting").ChildNodes)//遍历节点的子节点
            {
                XmlNodeList mcuChildNodes = mcuNode.ChildNodes;//开始读取每个节点下的子节点
                MCUType mcuType = new MCUType();
                foreach (XmlNode childNode in mcuChildNodes)
                {
                    if ("MCU_Class".Equals(childNode.Name))
                    {
                        mcuType.MCU_Class = byte.Parse(childNode.InnerText);
                    }
                    if ("MCU_SubClass".Equals(childNode.Name))
                    {
                        mcuType.MCU_SubClass = byte.Parse(childNode.InnerText);
                    }
                    if ("MCU_ThirdClass".Equals(childNode.Name))
                    {
                        mcuType.MCU_ThirdClass = byte.Parse(childNode.InnerText);
                    }
                    else if ("MCU_ChipName".Equals(childNode.Name))
                    {
                        this.MCUTypeComboBox.Items.Add(childNode.InnerText);
                        mcuType.name = childNode.InnerText;
                    }
                }
                MCUTypeList.Add(mcuType);
            }
            Console.ReadLine();
        }
        // 重写selectedIndex事件
        void comboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // A negative index means nothing is selected, and the previous model is kept.
            int index = MCUTypeComboBox.SelectedIndex;
            if (index >=0)
            {
                this.SelectedMCU = MCUTypeList[index];
            }
        }
        // 重写KeyUp事件
        private void MCUTypeComboBox_KeyUp(object sender, KeyEventArgs e)
        {
            // Any key release opens the drop-down; Enter closes it and clears keyboard focus.
            MCUTypeComboBox.IsDropDownOpen = true;
            if (e.Key == Key.Return)
            {
                MCUTypeComboBox.IsDropDownOpen = false;
                Keyboard.ClearFocus();
            }
        }
        #endregion
        #region 后台线程及进度条显示

        private void InitBackgroundWorker()
        {
            // A new worker is created for every download, with cancellation and progress enabled
            // and the three handlers attached.
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.DoWork += BackgroundWorker_DoWork;
            backgroundWorker.ProgressChanged += BackgroundWorker_ProgressChanged;
            backgroundWorker.RunWorkerCompleted += BackgroundWorker_RunWorkerCompleted;
        }

        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            SendDataOrderCx(sender, e);
        }

        private void BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Progress and completion events return on the UI thread because the worker is started
            // from it, so controls can be updated here.
            ProgressBar.Visibility = Visibility.Visible;
            ProgressBar.Value = e.ProgressPercentage;
            Information("数据下载中");
        }

        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs after both a normal finish and a cancellation, and closes the port in both
            // cases, so another download needs the port reopened and C1 acknowledged again.
            DownloadButton.IsEnabled = true;
            ClosePortNoInfo();
            if (e.Cancelled)
            {
                Error("连接断开，串口已关闭！");
                Alert("连接断开，请检查设备连接后重试！");
            }
            else
            {
                stepNum++;
                ProgressBar.Value = 100;
                Message("下载完成，并" + "成功发送：" + string.Format("{0} Bytes。", GetSendAllDataCount()));
                Information("下载完成。");
            }
            ProgressBar.Visibility = Visibility.Hidden;
        }

        private void ProgressBarCancel()
        {
            // Only requests cancellation; the worker stops at its next CancellationPending check.
            if (backgroundWorker != null)
            {
                backgroundWorker.CancelAsync();
            }
        }

        private void SetProgressBarPercentage(object sender, int dataPacketIndex, int dataPacketMax)
        {
            // Computed before each packet is sent, so packet 2 of 5 shows 40 and the last packet
            // never reaches 100; completion sets 100. Convert.ToInt32 rounds to the nearest value,
            // so 1 of 3 gives 33.
            int percentage = Convert.ToInt32((double)dataPacketIndex / dataPacketMax * 100);
            (sender as BackgroundWorker).ReportProgress(percentage);
        }

        private void StartProgressBar()
        {
            int dataPacketMax = SendDataAll2Bytes.Count; //C2+C3+C4
            // With no packets, the worker is not started and the download button stays enabled.
            if (dataPacketMax > 0)
            {
                DownloadButton.IsEnabled = false;
                ProgressBar.Visibility = Visibility.Visible;
                InitBackgroundWorker();
                backgroundWorker.RunWorkerAsync(dataPacketMax);
            }
        }
        #endregion
        #region 串口

        /// <summary>
        /// 初始化函数，添加数据接收事件
        /// </summary>
        private void InitSerialPort()
        {
            // Subscribed once at startup; SerialPort raises this event on a secondary thread, not
            // the UI thread.
            SerialPortB.DataReceived += SerialPort_DataReceived;
        }

        /// <summary>
        /// 查找端口
        /// </summary>
        private void FindPorts()
        {
            // Selects the first port found; the open button is enabled only when at least one port
            // exists.
            PortsComboBox.ItemsSource = SerialPort.GetPortNames();

            if (this.PortsComboBox.Items.Count > 0)
            {
                OpenClosePortButton.IsEnabled = true;
                PortsComboBox.SelectedIndex = 0;
                PortsComboBox.IsEnabled = true;
                Information("查找到可以使用的端口" + PortsComboBox.Items.Count.ToString() + "个。");
            }
            else
            {
                PortsComboBox.IsEnabled = false;
                OpenClosePortButton.IsEnabled = false;
                Alert("没有查找到可用端口；您可以点击“查找”按钮手动查找。");
            }
        }

        /// <summary>
        /// 打开端口
        /// </summary>
        /// <returns></returns>
        private bool OpenPort()
        {
            bool IsOpenPort = false;

            // Settings are applied before Open, so the port opens with them.
            ConfigurePort();
            try
            {
                this.SerialPortB.Open();
                // Both buffers are emptied so stale bytes do not reach the C1 exchange.
                this.SerialPortB.DiscardInBuffer();
                this.SerialPortB.DiscardOutBuffer();
                Information("成功打开端口" + this.SerialPortB.PortName + ", 波特率" + this.SerialPortB.BaudRate.ToString() + "。");
                IsOpenPort = true;
            }
            catch (Exception exp)
            {
                this.Alert(exp.Message);
            }

            return IsOpenPort;
        }

        /// <summary>
        /// 关闭端口
        /// </summary>
        /// <returns></returns>
        private bool ClosePort()
        {
            // A full close: stops both polling timers, hides the progress bar and cancels the
            // worker before closing, then reports in the status bar. An error is shown and yields
            // false.
            bool IsClosePort = false;
            try
            {
                StopAutoSendDataTimer();
                StopAutoSendBootTimer();
                ProgressBar.Visibility = Visibility.Hidden;
                ProgressBarCancel();
                this.SerialPortB.Close();
                Information("成功关闭端口" + this.SerialPortB.PortName + "。");
                IsClosePort = true;
            }
            catch (Exception exp)
            {
                this.Alert(exp.Message);
            }

            return IsClosePort;
        }

        /// <summary>
        /// A lighter close, used after a model mismatch and when the worker finishes. It stops only
        /// C1 polling, shows any error with a prefix, and always resets the button and controls
        /// even if Close failed.
        /// </summary>
        private void ClosePortNoInfo()
        {
            try
            {   
                StopAutoSendDataTimer();
                this.SerialPortB.Close();
            }
            catch (Exception exp)
            {
                this.Alert("ClosePortNoInfo " + exp.Message);
            }
            this.OpenClosePortButton.Content = "打开";
            this.SetSerialPortIsEnabled(true);
        }
        /// <summary>
        /// 配置端口
        /// </summary>
        private void ConfigurePort()
        {
            this.SerialPortB.PortName = GetSelectedPortName();
            this.SerialPortB.BaudRate = GetSelectedBaudRate();
            this.SerialPortB.Parity = GetSelectedParity();
            this.SerialPortB.DataBits = GetSelectedDataBits();
            this.SerialPortB.StopBits = GetSelectedStopBits();
            this.SerialPortB.Encoding = Encoding.Default;
            this.SerialPortB.Handshake = Handshake.None;
        }

        /// <summary>
        /// Switches between the C1 rate and privateBaudRate; on an open SerialPort the new rate
        /// takes effect immediately.
        /// </summary>
        public void ConfigureBaudRate(int baudRate)
        {
            this.SerialPortB.BaudRate = baudRate;
        }
        /// <summary>
        /// 丢失端口
        /// </summary>
        /// <returns></returns>
        private bool LosePort()
        {
            // Called when a device removal leaves the port missing; it cancels the worker,
            // refreshes the port list and unlocks the controls.
            bool isLosePort = false;
            try
            {
                StopAutoSendDataTimer();
                ProgressBarCancel();
                SerialPortB.Close();
                OpenClosePortButton.Content = "打开";
                SetPortsNameSource();
                this.SetSerialPortIsEnabled(true);
                Alert("COM端口丢失，请检查串口是否连接！");
                isLosePort = true;
            }
            catch (Exception exp)
            {
                this.Alert(exp.Message);
            }

            return isLosePort;
        }

        /// <summary>
        /// 检测设备是否有变动
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <param name="handled"></param>
        /// <returns></returns>
        private IntPtr DeviceChanged(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Hooked in MainWindow_OnLoaded. Returning IntPtr.Zero without setting handled lets
            // other handlers see the message too.
            if (msg == WM_DEVICECHANGE)
            {
                switch ((int)wParam)
                {
                    case DBT_DEVICEARRIVAL: //USB已插入
                        SetPortsNameSource();
                        Information("发现新串口设备。");
                        break;
                    case DBT_DEVICEREMOVECOMPLETE: //USB已拔出
                        // 正在使用的串口仍在时不关闭
                        if (SerialPortB.IsOpen && SerialPort.GetPortNames().Contains(SerialPortB.PortName)) break;
                        // Also runs when the port is closed, so removing any device while idle
                        // still shows the port-lost alert.
                        LosePort();
                        break;
                    default:
                        break;
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Refreshes the port list and returns it, so callers search the same names the combo box
        /// shows.
        /// </summary>
        private string[] SetPortsNameSource()
        {
            string[] allPortNameSource = SerialPort.GetPortNames();
            PortsComboBox.ItemsSource = allPortNameSource;
            return allPortNameSource;
        }

        /// <summary>
        /// 查询是否存在指定的串口名
        /// </summary>
        /// <returns>是否存在指定串口名</returns>
        private bool FindPortNameExist()
        {
            bool IsExistPortName = false;
            string[] allPortNameSource = SetPortsNameSource();
            for (int index = 0; index < allPortNameSource.Length; index++)
            {
                if (PortsComboBox.Text == allPortNameSource[index])
                {
                    IsExistPortName = true;
                    break;
                }
            }

            // Keeps the open button usable while the port is open, even if its name is gone. At
            // startup this runs after LoadConfig has set the saved port name.
            this.OpenClosePortButton.IsEnabled = SerialPortB.IsOpen || IsExistPortName;
            return IsExistPortName;
        }
        #endregion
        #region UI界面获取和配置部分

        private int GetInterval()
        {
            // The open button has checked that the text is a number.
            return int.Parse(this.SendIntervalTextBox.Text.Trim());
        }

        /// <summary>
        /// 获取指定端口号
        /// </summary>
        /// <returns></returns>
        private string GetSelectedPortName()
        {
            return PortsComboBox.Text;
        }

        /// <summary>
        /// 获取指定波特率
        /// </summary>
        /// <returns></returns>
        private int GetSelectedBaudRate()
        {
            // Text that cannot be parsed yields 0.
            int.TryParse(BaudRateComboBox.Text, out int baudRate);
            return baudRate;
        }

        /// <summary>
        /// 获取指定数据位
        /// </summary>
        /// <returns></returns>
        private int GetSelectedDataBits()
        {
            // Text that cannot be parsed yields 0.
            int.TryParse(DataBitsComboBox.Text, out int dataBits);
            return dataBits;
        }

        /// <summary>
        /// 获取指定检验位类型
        /// </summary>
        /// <returns></returns>
        private Parity GetSelectedParity()
        {
            // Matches by substring, so any text containing Odd, Even, Space or Mark selects that
            // parity; anything else gives None.
            string parityName = ParityComboBox.Text;
            Parity parityBit = Parity.None;
            if (parityName.Contains("Odd"))
            {
                parityBit = Parity.Odd;
            }
            else if (parityName.Contains("Even"))
            {
                parityBit = Parity.Even;
            }
            else if (parityName.Contains("Space"))
            {
                parityBit = Parity.Space;
            }
            else if (parityName.Contains("Mark"))
            {
                parityBit = Parity.Mark;
            }
            return parityBit;
        }

        /// <summary>
        /// 获取指定终止位
        /// </summary>
        /// <returns></returns>
        private StopBits GetSelectedStopBits()
        {
            // Only the exact texts 1, 1.5 and 2 are recognised; any other text leaves
            // StopBits.None.
            StopBits stopBit = StopBits.None;
            string stopBitsString = StopBitsComboBox.Text.Trim();
            if (stopBitsString.Equals("1"))
            {
                stopBit = StopBits.One;
            }
            else if (stopBitsString.Equals("1.5"))
            {
                stopBit = StopBits.OnePointFive;
            }
            else if (stopBitsString.Equals("2"))
            {
                stopBit = StopBits.Two;
            }

            return stopBit;
        }
        #endregion
        #region 串口收发函数

        // 串口发送数据
        private bool SerialPortWrite(List<byte> listBytesData)
        {
            return SerialPortWrite(listBytesData, false);
        }
        // 串口发送数据
        private bool SerialPortWrite(List<byte> listBytes, bool reportEnable)
        {
            // Writes the whole list in one call. A failure shows a message box and returns false,
            // which makes the C1 and A1 tick handlers stop their timers.
            try
            {
                // 直接发送字节数组类型数据
                this.SerialPortB.Write(listBytes.ToArray(), 0, listBytes.Count);

                string sendDataSize = listBytes.Count.ToString();
                if (reportEnable)
                {
                    this.Information("成功发送：" + sendDataSize + "Bytes。");
                }
            }
            catch (Exception exp)
            {
                // 写失败提示串口异常
                MessageBox.Show("SerialPortWrite函数异常: " + exp.Message, "异常处理", MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 开始连接C1指令
        /// </summary>
        private void AutoSerialPortWrite()
        {
            // 先发送C1命令
            bool isSendC1Success = SendDataC1();
            // 获取发送时间间隔
            this.Interval = GetInterval();
            // The interval is read before this check, so it is set even when the first C1 failed;
            // polling starts only after a successful first write.
            if (!isSendC1Success)
            {
                return;
            }
            StartAutoSendDataTimer(this.Interval);
        }

        /// <summary>
        /// 接收函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Appends whatever bytes are available, takes the expected frame length from the
            // function code in byte 1, and hands a copy to a new thread once the buffer reaches
            // that length. Frames that never reach it are left to the timeout timer.
            SerialPort com = sender as SerialPort;
            if (com == null)
            {
                return;
            }

            // 获得发送字节数
            int numBytes = com.BytesToRead;

            // 将字节读入临时数据
            byte[] tmpData = new byte[numBytes];
            com.Read(tmpData, 0, numBytes);

            // 将临时数据复制进列表
            if (shouldClear)
            {
                receiveBuffer.Clear();
                shouldClear = false;
            }

            receiveBuffer.AddRange(tmpData);

            // 超时定时器处理
            // 若只接收到带型号确认的数据，那么需要减小THRESH_VALUE
            byte receiveCode = 0x00;
            // Until two bytes have arrived the code stays 0, which selects the 5-byte threshold.
            if (receiveBuffer.Count > 1)
            {
                receiveCode = receiveBuffer[1];

            }
            // 输入需要的下载的MCU型号,响应
            if (receiveCode == 0xA0|| receiveCode == 0xA1)
            {
                // Example: an A0 reply arriving as 3 bytes and then 5 waits after the first chunk
                // and is handed off after the second, when the buffer holds 8.
                THRESH_VALUE = 8;
            }
            // C1和反馈的CX的响应
            else
            {
                THRESH_VALUE = 5;
            }

            // With ISND set, a C2 reply must reach 140 bytes and a C3 or C4 reply 12 bytes before
            // it is handed off.
            if (ISND)
            {
                if (receiveCode == 0xC2 && receiveBuffer.Count >= 1)
                {
                    THRESH_VALUE = 140;
                }
                else if (receiveCode == 0xC3 || receiveCode == 0xC4)
                {
                    if (receiveBuffer.Count >= 1)
                    {
                        THRESH_VALUE = 12;
                    }

                }
            }

            // 接到下位机数据的数据处理采用多线程处理，提高UI界面响应速度
            if (receiveBuffer.Count >= THRESH_VALUE)
            {
                // 交给线程的是副本，并在此标记清空，同一帧不会被再次交出
                shouldClear = true;
                // Each handed-off frame gets its own short-lived thread; the decoding itself is
                // marshalled back to the UI thread.
                Thread thread = new Thread(new ParameterizedThreadStart(ReceivedDataHandler));
                thread.Start(new List<byte>(receiveBuffer));
            }

            // 开启超时定时器
            StartTimeoutTimer();
        }
            
        /// <summary>
        /// ReceivedDataHandler 接收处理函数
        /// </summary>
        /// <param name="obj">装箱序列</param>
        private void ReceivedDataHandler(object obj)
        {
            // Copies the frame and drops it if it is shorter than the current THRESH_VALUE;
            // partial frames from the timeout tick end up discarded this way. Long ISND replies
            // are trimmed before decoding.
            List<byte> recvBuffer = new List<byte>();
            //recvBuffer是传递进来的receiveBuffer数值
            recvBuffer.AddRange((List<byte>)obj);

            // 提高数据处理效率
            if (recvBuffer.Count < THRESH_VALUE)
            {
                return;
            }
            // 输入指定的MCU_TYPE后
            if (ISND)
            {
                byte receiveCode = 0x00;
                if (recvBuffer.Count > 1)
                {
                    receiveCode = recvBuffer[1];
                }

                if (receiveCode == 0xC2 && THRESH_VALUE >= 140)
                {
                    // Keeps only the last 5 bytes, so decoding applies the ordinary 5-byte reply
                    // layout to them.
                    List<byte> temp = recvBuffer.GetRange(recvBuffer.Count - 5, 5);
                    //清空recvBuffer
                    recvBuffer.Clear();
                    //将temp东西装入recvBuffer中
                    recvBuffer.AddRange(temp);
                }

                if (receiveCode == 0xC3 || receiveCode == 0xC4)
                {
                    if (THRESH_VALUE >= 8)
                    {
                        List<byte> temp = recvBuffer.GetRange(recvBuffer.Count - 5, 5);
                        recvBuffer.Clear();
                        recvBuffer.AddRange(temp);
                    }
                }
            }


            // 重新接收信息
            if (this.Dispatcher != null)
            {
                // Invoke waits until the UI thread has finished decoding, so this thread ends only
                // after the reply has been applied.
                this.Dispatcher.Invoke(new Action(delegate
                {
                    ReceiveDataDecode(recvBuffer);
                }));
            }

        }
        #endregion
        #region 控件状态设置
        /// <summary>
        /// Locks or unlocks the port settings together; unlocking also disables the boot button.
        /// </summary>
        private void SetSerialPortIsEnabled(bool isEnable)
        {
            this.PortsComboBox.IsEnabled = isEnable;
            this.BaudRateComboBox.IsEnabled = isEnable;
            this.DataBitsComboBox.IsEnabled = isEnable;
            this.ParityComboBox.IsEnabled = isEnable;
            this.StopBitsComboBox.IsEnabled = isEnable;
            this.SendIntervalTextBox.IsEnabled = isEnable;
            Brush fontColor = Brushes.Black;
            if (!isEnable) { fontColor = Brushes.Gray; }
            this.PortsComboBox.Foreground = fontColor;
            this.DataBitsComboBox.Foreground = fontColor;
            this.ParityComboBox.Foreground = fontColor;
            this.StopBitsComboBox.Foreground = fontColor;
            if (isEnable)
            {
                ElecBootloader.IsEnabled = false;
            }
        }

        private void InitRichTextBox()
        {
            ProgramRichTextBox.Document.Blocks.Clear();
            StatusRichTextBox.Document.Blocks.Clear();
        }

        /// <summary>
        /// Each log line is a new paragraph prefixed with the timestamp from GetNowTime; Message
        /// uses black text and Error uses ErrorColor.
        /// </summary>
        private void Message(string message)
        {
            string nowTime = GetNowTime();
            DisplayFontStyle(StatusRichTextBox, nowTime + message, Colors.Black, FontWeights.Normal);
        }

        private void Error(string message)
        {
            string nowTime = GetNowTime();
            this.DisplayFontStyle(this.StatusRichTextBox, nowTime + message, ErrorColor, FontWeights.Normal);
        }

        /// <summary>
        /// Shows a frame as spaced hex in bold, for example Receive: 55 C1 06 01 1C.
        /// </summary>
        private void ShowReceiveData(List<byte> recvBuffer)
        {
            string nowTime = GetNowTime();
            string dataInfo = BytesToHex(recvBuffer);
            this.DisplayFontStyle(this.StatusRichTextBox, nowTime + "Receive: " + dataInfo, Colors.Black,
                FontWeights.Bold);
            this.StatusRichTextBox.ScrollToEnd();
        }

        private void DisplayFontStyle(System.Windows.Controls.RichTextBox richTextBox, string message, Color color,
            FontWeight fontWeight)
        {
            Paragraph paragraph = new Paragraph(new Run { Text = message, Foreground = new SolidColorBrush(color), FontWeight = fontWeight });
            richTextBox.Document.Blocks.Add(paragraph);
            richTextBox.ScrollToEnd();
        }

        private void DisplayFontStyle(System.Windows.Controls.RichTextBox richTextBox, string message, Color fontColor,
            Color backColor, FontWeight fontWeight)
        {
            Paragraph paragraph = new Paragraph(new Run
            {
                Text = message,
                Foreground = new SolidColorBrush(fontColor),
                Background = new SolidColorBrush(backColor),
                FontWeight = fontWeight
            });
            richTextBox.Document.Blocks.Add(paragraph);
            richTextBox.ScrollToEnd();
        }

        /// <summary>
        /// 显示提示颜色
        /// </summary>
        /// <param name="message">字符串</param>   
        private void Information(string message)
        {
            // The status bar colour shows whether the port was open when the message was posted.
            if (SerialPortB.IsOpen)
            {
                StatusBar.Background = new SolidColorBrush(Color.FromArgb(0xFF, 0xCA, 0x51, 0x00));
            }
            else
            {
                StatusBar.Background = new SolidColorBrush(Color.FromArgb(0xFF, 0x00, 0x7A, 0xCC));
            }

            StatusInfoTextBlock.Text = message;
        }

        /// <summary>
        /// 显示错误颜色
        /// </summary>
        /// <param name="message">字符串</param>
        private void Alert(string message)
        {
            // Changes only the status bar and writes nothing to the log.
            StatusBar.Background = new SolidColorBrush(ErrorColor);
            StatusInfoTextBlock.Text = message;
        }

        #endregion
        #region Timer函数

        private void InitTimers()
        {
            // Only the clock runs from startup; the polling and timeout timers start when needed.
            InitClockTimer();
            InitAutoSendDataTimer();
            InitAutoSendBootTimer();
            InitTimeoutTimer();
        }
        /// <summary>
        /// Initializes the clock timer.
        /// </summary>
        private void InitClockTimer()
        {
            ClockTimer.Interval = new TimeSpan(0, 0, 1);
            ClockTimer.IsEnabled = true;
            ClockTimer.Tick += ClockTimer_Tick;
            ClockTimer.Start();
        }

        /// <summary>
        /// Updates the date and time.
        /// </summary>
        private void ClockTimer_Tick(object sender, EventArgs e)
        {
            UpdateTimeDate();
        }

        /// <summary>
        /// Updates the date and time.
        /// </summary>
        private void UpdateTimeDate()
        {
            DateTime dateTime = DateTime.Now;

            // Month, day and time are zero-padded to two digits; the year is not padded.
            string dateAndTime = String.Format("{0}年{1}月{2}日 {3}:{4}:{5}", dateTime.Year, dateTime.Month.ToString("00"),
                dateTime.Day.ToString("00"), dateTime.Hour.ToString("00"), dateTime.Minute.ToString("00"),
                dateTime.Second.ToString("00"));
            TimeDateTextBlock.Text = dateAndTime;
        }

        /// <summary>
        /// Initializes the auto send data timer.
        /// </summary>
        private void InitAutoSendDataTimer()
        {
            AutoSendDataTimer.IsEnabled = false;
            AutoSendDataTimer.Tick += AutoSendDataTimer_Tick;
        }
        /// <summary>
        /// Initializes the auto send boot timer.
        /// </summary>
        private void InitAutoSendBootTimer()
        {
            AutoSendBootTimer.IsEnabled = false;
            AutoSendBootTimer.Tick += AutoSendBootTimer_Tick;
        }
        /// <summary>
        /// StartAutoSendTimer
        /// </summary>
        private void StartAutoSendDataTimer(int interval)
        {
            // The interval is set on every start, so the same timer picks up a changed rate the
            // next time the port opens.
            AutoSendDataTimer.IsEnabled = true;
            AutoSendDataTimer.Interval = TimeSpan.FromMilliseconds(interval);
            AutoSendDataTimer.Start();
        }

        private void StartAutoSendBootTimer(int interval)
        {
            AutoSendBootTimer.IsEnabled = true;
            AutoSendBootTimer.Interval = TimeSpan.FromMilliseconds(interval);
            AutoSendBootTimer.Start();
        }
        /// <summary>
        /// StopAutoSendTimer
        /// </summary>
        private void StopAutoSendDataTimer()
        {
            AutoSendDataTimer.IsEnabled = false;
            AutoSendDataTimer.Stop();
        }

        private void StopAutoSendBootTimer()
        {
            AutoSendBootTimer.IsEnabled = false;
            AutoSendBootTimer.Stop();
        }
        /// <summary>
        /// AutoSendTimerTick：发送数据事件
        /// </summary>
        private void AutoSendDataTimer_Tick(object sender, EventArgs e)
        {
            // Repeats C1 until ReceiveDataDecodeC1 stops the timer on acknowledge or a write
            // fails.
            bool isSendC1Success = SendDataC1();
            if (!isSendC1Success)
            {
                StopAutoSendDataTimer();
            }
        }

        private void AutoSendBootTimer_Tick(object sender, EventArgs e)
        {
            // Repeats A1 until ReceiveDataDecodeA1 stops the timer on acknowledge or a write
            // fails.
            bool isSendA1Success = SendDataA1();
            if (!isSendA1Success)
            {
                StopAutoSendBootTimer();
            }
        }

        private string GetNowTime()
        {
            // A bracketed time with milliseconds and a trailing space, placed before each log
            // line.
            return DateTime.Now.ToString("【HH:mm:ss.fff】 ");
        }

        /// <summary>
        ///  Initializes the 1500ms timeout timer.
        /// </summary>
        private void InitTimeoutTimer()
        {
            // Set up once; StartTimeoutTimer arms it after each received chunk, and the tick stops
            // it again, so it fires at most once per arming.
            TimeoutTimer.Interval = new TimeSpan(0, 0, 0, 0, TIMEOUT);
            TimeoutTimer.IsEnabled = false;
            TimeoutTimer.Tick += TimeoutTimerTick;
        }
        /// <summary>
        /// StartTimeoutTimer
        /// </summary>
        private void StartTimeoutTimer()
        {
            TimeoutTimer.IsEnabled = true;
            TimeoutTimer.Start();
        }

        /// <summary>
        /// StopTimeoutTimer
        /// </summary>
        private void StopTimeoutTimer()
        {
            TimeoutTimer.IsEnabled = false;
            TimeoutTimer.Stop();
        }
        /// <summary>
        /// TimeoutTimerTick
        /// </summary>
        private void TimeoutTimerTick(object sender, EventArgs e)
        {
            StopTimeoutTimer();
            // A buffer still below the threshold when time runs out is marked for clearing and
            // passed to ReceivedDataHandler, which drops it while it stays below THRESH_VALUE.
            if (receiveBuffer.Count < THRESH_VALUE)
            {
                // 超时仍不完整的数据在下次接收时丢弃
                shouldClear = true;
                Thread thread = new Thread(new ParameterizedThreadStart(ReceivedDataHandler));
                thread.Start(new List<byte>(receiveBuffer));
            }
        }
        #endregion
        #region 延时函数
        /// <summary>
        /// Waits by looping on Environment.TickCount and calling DispatcherHelper.DoEvents on each
        /// pass; the calling thread is busy for the whole time. The worker uses it between packets.
        /// </summary>
        public static void Delay(int milliSecond)
        {
            int startTime = Environment.TickCount;
            while (Math.Abs(Environment.TickCount - startTime) < milliSecond)
            {
                DispatcherHelper.DoEvents();
            }
        }
        #endregion
        #region 类初始化及更改标题
        /// <summary>
        /// Order matters: the hex table must exist before any file is read, the MCU list must be
        /// filled before a model can be chosen, and the port list must be loaded before LoadConfig
        /// restores the port name for FindPortNameExist to check.
        /// </summary>
        private void InitAPP()
        {
            InitTimers();
            InitSerialPort();
            InitRichTextBox();
            InitListHexData();
            ReadParseXml();
            SetPortsNameSource();
            LoadConfig();
            SetTitle();
            FindPortNameExist();
        }

        private void SetTitle()
        {
            this.Title = "BootLoad程序下载助手 " + Version;
        }

        #endregion

        private void ProgramRichTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Holding left Ctrl, left Alt and Q together opens PrivateConfiguration as a modal
            // dialog, created with this window.
            if (Keyboard.IsKeyDown(Key.LeftAlt) && Keyboard.IsKeyDown(Key.LeftCtrl) &&
                Keyboard.IsKeyDown(Key.Q))
            {
                // 按下特定的组合键
                PrivateConfiguration privateConfigurationWindow = new PrivateConfiguration(this);
                privateConfigurationWindow.ShowDialog();
            }
        }
    }
}
