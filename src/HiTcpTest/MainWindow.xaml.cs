/*
 * A WPF test window drives one HiTCPC instance, which the constructor creates. Buttons call Init,
 * Open, Close, Write and a background Read on that shared instance, and each shows its returned
 * status code in hex in a message box. The read handler also uses the static RxRunning flag, so
 * only one read task is started at a time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Rsi;

namespace HiTcpTest;

/// <summary>
/// MainWindow.xaml の相互作用ロジック
/// </summary>
public partial class MainWindow : Window
{
    private HiTCPC mTcp;
    /// <summary>
    /// Set before the read task starts and cleared when it ends, so clicks while a read is pending
    /// return at once.
    /// </summary>
    private static bool RxRunning;

    public MainWindow()
    {
        InitializeComponent();

        mTcp = new();
    }

    private void Button1_Click(object sender, RoutedEventArgs e)
    {
        uint status;

        // The option string is passed as written, with pipe-separated entries.
        status = mTcp.Init("", "KeepAliveEnable|KeepAliveTime=3600000|KeepAliveInterval=5000|LocalIP=127.0.0.1", 0);

        var message = $"Status {status:X}";
        MessageBox.Show(message);
    }

    private void Button2_Click(object sender, RoutedEventArgs e)
    {
        uint status;

        status = mTcp.Open("127.0.0.1:50000", 5000);

        var message = $"Status {status:X}";
        MessageBox.Show(message);
    }

    private void Button3_Click(object sender, RoutedEventArgs e)
    {
        uint status;

        status = mTcp.Close();

        var message = $"Status {status:X}";
        MessageBox.Show(message);
    }

    private void Button4_Click(object sender, RoutedEventArgs e)
    {
        if (RxRunning)
            return;

        RxRunning = true;
        // The read runs on a thread-pool thread, so the UI thread stays responsive while Read
        // waits up to its timeout.
        Task.Run(() =>
        {
            // Every path through the loop body ends in break, so it performs exactly one Read.
            while (true)
            {
                byte[] dstBuffer = new byte[2000];
                uint dstBufNo = 0;
                uint dstOfs = 0;
                uint timeout = 1000;
                uint status = mTcp.Read(dstBufNo, ref dstBuffer, dstOfs, timeout);

                if (0 != status)
                {
                    var message = $"Status {status:X}";
                    MessageBox.Show(message);
                    break;
                }

                if (dstBufNo >= 16384)
                {
                    long x = BitConverter.ToInt64(dstBuffer.Take((int)dstOfs).ToArray(), 0);
                    var message = $"{x}";
                    MessageBox.Show(message);
                }
                else
                {
                    // Treats the first two bytes as a length in machine byte order. For example,
                    // bytes 05 00 give 5 on little-endian Windows, and the next five bytes are
                    // then shown as hex. Take stops at the end of the buffer if the length exceeds
                    // the 1998 bytes that follow.
                    ushort length = BitConverter.ToUInt16(dstBuffer, 0);
                    byte[] dat = dstBuffer.Skip(2).Take(length).ToArray();
                    var message = $"Length {length}\r\n{BitConverter.ToString(dat)}";
                    MessageBox.Show(message);
                }
                break;
            }
            // Reached after both the status and data paths, letting a later click start a new
            // read.
            RxRunning = false;
        });
    }

    private void Button5_Click(object sender, RoutedEventArgs e)
    {
        uint status;

        string text = "Hello World!";
        // ASCII turns the 12-character text into 12 bytes, and that count is passed as the write
        // length.
        byte[] dat = System.Text.Encoding.ASCII.GetBytes(text);

        status = mTcp.Write(8192, ref dat, (uint)dat.Length, 3000);

        var message = $"Status {status:X}";
        MessageBox.Show(message);
    }
}
