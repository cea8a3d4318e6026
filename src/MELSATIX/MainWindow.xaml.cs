using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Management;
using System.Windows.Forms;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Windows.Media;
using System.ComponentModel;
using System.Text;

namespace MELSATIX
{
    public partial class MainWindow : Window
    {
        Thread socket0;
        TcpClient client0;

        Thread socket1;
        TcpClient client1;

        Thread socket2;
        TcpClient client2;
        Thread licensing;

        bool wedgeClicked;
        bool splitterClicked;
        string suffixChecked = "";
        string splitterChars = "?";
        int suffixClicked;
        int splitterDelays;
        int sleepTimer;

        /// <summary>
        /// Filled by up to three receiver threads and drained in arrival order by sendKeysQueue
        /// alone.
        /// </summary>
        ConcurrentQueue<string> qt = new ConcurrentQueue<string>();
        Thread sendKeysQueueThread;

        bool licenseButtonState;
        int licenseVal;
        public string deviceId = "";
        public string md5deviceId;

        public MainWindow()
        {
            InitializeComponent();
            // Must run before licenseRequest, because it fills md5deviceId, which the license
            // match depends on.
            flushSettings();
            licenseRequest();

            //Keyboard sender
            sendKeysQueueThread = new Thread(sendKeysQueue);
            // A new Thread is a foreground thread, so this one keeps the process alive until it is
            // aborted on window close. It starts after flushSettings so that suffixChecked is
            // already loaded.
            sendKeysQueueThread.Start();

        }
        //Get MAC string
        public static string GetMACAddress()
        {
            ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
            ManagementObjectCollection moc = mc.GetInstances();
            string MACAddress = String.Empty;
            foreach (ManagementObject mo in moc)
            {
                // The first IP-enabled adapter in enumeration order wins; later ones are skipped.
                // If none is IP-enabled, the result stays empty.
                if (MACAddress == String.Empty && (bool)mo["IPEnabled"] == true) MACAddress = mo["MacAddress"].ToString();
                mo.Dispose();
            }
            // Strips separators, so "AA:BB:CC:DD:EE:FF" becomes "AABBCCDDEEFF".
            MACAddress = MACAddress.Replace(":", "");
            return MACAddress;
        }

        //KeysendQueue
        public void sendKeysQueue()
        {
            // This loop has no exit. It ends only through the Abort in mainwindow_closing.
            while (true)
            {
                if (qt.TryPeek(out string item))
                {
                    Console.WriteLine("QT Count: " + qt.Count.ToString());
                    Console.WriteLine(item);
                    //Received text is typed as it is: SendKeys' special characters go in braces
                    SendKeys.SendWait(System.Text.RegularExpressions.Regex.Replace(item, @"[+^%~(){}\[\]]", "{$0}") + suffixChecked);
                    // The item is removed only after SendWait returns, so it stays in the queue
                    // and in Count while it is being typed. This is the only consumer, so this
                    // removes the same item that was peeked.
                    qt.TryDequeue(out item);
                }
            }
        }

        //Socket0
        public void TCPreceiver0(string server, Int32 port)
        {
            try
            {
                /// Attempts to connect to the portnumber and IP Address. If successful, sends a string to server
                client0 = new TcpClient();
                client0.Connect(server, port);
                Console.WriteLine("Socket0 TRY");

                NetworkStream stream = client0.GetStream();
                // Starts non-empty so that the first closed-check divides by 1 instead of
                // throwing.
                string responseData = "0";

                // The client's hash code tags this connection. The same value is logged as "Closed
                // ..." when the user disconnects.
                string message = client0.GetHashCode() + " connected" + "\n";
                // ISO-8859-1 maps every byte to exactly one char, so arbitrary bytes always decode
                // and the char count equals the byte count.
                Byte[] data = System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(message);
                stream.Write(data, 0, data.Length);

                // Reused 256-byte receive buffer. A longer message arrives over several reads, and
                // each read is handled as separate text. One read can also hold several messages.
                data = new Byte[256];

                this.Dispatcher.Invoke(() =>
                {
                    receivedString0.Text = "Connected";
                    receivedString0.BorderBrush = System.Windows.Media.Brushes.Green;
                });

                while (true)
                {
                    try
                    {
                        //If the socket closes or crashes we loose the string and the catch is generated.
                        int closedCheck = 1 / responseData.Length;
                        // Blocks until data arrives. Returns 0 when the remote side has closed.
                        Int32 bytes = stream.Read(data, 0, data.Length);
                        responseData = System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(data, 0, bytes);
                        Console.WriteLine(responseData);
                        Thread.Sleep(sleepTimer);

                        //Debug on the natives textbox to check if connected and incoming string
                        this.Dispatcher.Invoke(() =>
                        {
                            receivedString0.Text = responseData;
                        });

                        //Send string to keyboard method
                        if (splitterClicked == true && splitterChars.Length > 0)
                        {
                            // Splits only on the first character of splitterChars. With ";" the
                            // text "A;B;" gives "A", "B" and "". The empty item is still queued
                            // and types only the suffix.
                            foreach (string item in responseData.Split(splitterChars[0]))
                            {
                                Console.WriteLine("<" + item + ">");
                                if (wedgeClicked)
                                { qt.Enqueue(item); }
                                // The delay runs per item even when the wedge is off, which holds
                                // back the next Read.
                                Thread.Sleep(splitterDelays);
                            }
                        }
                        else
                        {
                            if (wedgeClicked)
                            {
                                // Without splitting, the delay comes before the whole text is
                                // queued.
                                Thread.Sleep(splitterDelays);
                                qt.Enqueue(responseData);
                            }
                        }
                    }
                    catch
                    {
                        //Disable the closed socket
                        Console.WriteLine("Crasher activated!");
                        // Closing here, resetting the controls and breaking ends this receiver
                        // thread. A new connect creates a new thread.
                        client0.Close();
                        stream.Close();
                        enableSockets(0);
                        break;
                    }
                }
            }
            catch
            {
                // Reached when Connect or the first write fails, so the controls are unlocked and
                // the user can retry.
                enableSockets(0);
            }
        }
        /// <summary>
        /// Called from receiver threads, so each branch marshals to the UI thread. Selectors other
        /// than 0, 1 and 2 do nothing.
        /// </summary>
        public void enableSockets(int selector)
        {
            if (selector == 0)
            {
                this.Dispatcher.Invoke(() =>
                {
                    receivedString0.Text = "Disconnected";
                    socket0_conn.IsChecked = false;
                    IPone.IsEnabled = true; PORTone.IsEnabled = true;
                    receivedString0.BorderBrush = System.Windows.Media.Brushes.Orange;
                });
            }
            if (selector == 1)
            {
                this.Dispatcher.Invoke(() =>
                {
                    receivedString1.Text = "Disconnected";
                    socket1_conn.IsChecked = false;
                    IPtwo.IsEnabled = true; PORTtwo.IsEnabled = true;
                    receivedString1.BorderBrush = System.Windows.Media.Brushes.Orange;
                });
            }
            if (selector == 2)
            {
                this.Dispatcher.Invoke(() =>
                {
                    receivedString2.Text = "Disconnected";
                    socket2_conn.IsChecked = false;
                    IPthree.IsEnabled = true; PORTthree.IsEnabled = true;
                    receivedString2.BorderBrush = System.Windows.Media.Brushes.Orange;
                });
            }
        }

        //Socket1
        public void TCPreceiver1(string server, Int32 port)
        {
            try
            {
                /// Attempts to connect to the portnumber and IP Address. If successful, sends a string to server
                client1 = new TcpClient();
                client1.Connect(server, port);
                Console.WriteLine("Socket1 TRY");

                NetworkStream stream = client1.GetStream();
                string responseData = "0";

                string message = client1.GetHashCode() + " connected" + "\n";
                Byte[] data = System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(message);
                stream.Write(data, 0, data.Length);

                data = new Byte[256];

                this.Dispatcher.Invoke(() =>
                {
                    receivedString1.Text = "Connected";
                    receivedString1.BorderBrush = System.Windows.Media.Brushes.Green;
                });

                while (true)
                {
                    try
                    {
                        //If the socket closes or crashes we loose the string and the catch is generated.
                        int closedCheck = 1 / responseData.Length;
                        Int32 bytes = stream.Read(data, 0, data.Length);
                        responseData = System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(data, 0, bytes);
                        Console.WriteLine(responseData);
                        Thread.Sleep(sleepTimer);

                        //Debug on the natives textbox to check if connected and incoming string
                        this.Dispatcher.Invoke(() =>
                        {
                            receivedString1.Text = responseData;
                        });

                        //Send string to keyboard method
                        if (splitterClicked == true && splitterChars.Length > 0)
                        {
                            foreach (string item in responseData.Split(splitterChars[0]))
                            {
                                Console.WriteLine("<" + item + ">");
                                if (wedgeClicked)
                                {
                                    // Only this receiver flushes pending SendKeys messages before
                                    // queueing each split item.
                                    SendKeys.Flush();
                                    qt.Enqueue(item);
                                }
                                Thread.Sleep(splitterDelays);
                            }
                        }
                        else
                        {
                            if (wedgeClicked)
                            {
                                Thread.Sleep(splitterDelays);
                                qt.Enqueue(responseData);
                            }
                        }
                    }
                    catch
                    {
                        //Disable the closed socket
                        Console.WriteLine("Crasher activated!");
                        client1.Close();
                        stream.Close();
                        enableSockets(1);
                        break;
                    }
                }
            }
            catch
            {
                enableSockets(1);
            }
        }

        //Socket2
        public void TCPreceiver2(string server, Int32 port)
        {
            try
            {
                /// Attempts to connect to the portnumber and IP Address. If successful, sends a string to server

                client2 = new TcpClient();
                client2.Connect(server, port);
                Console.WriteLine("Socket2 TRY");

                NetworkStream stream = client2.GetStream();
                string responseData = "0";

                string message = client2.GetHashCode() + " connected" + "\n";
                Byte[] data = System.Text.Encoding.GetEncoding("ISO-8859-1").GetBytes(message);
                stream.Write(data, 0, data.Length);

                data = new Byte[256];

                //Debug on the natives textbox to check if connected and incoming string
                this.Dispatcher.Invoke(() =>
                {
                    receivedString2.Text = "Connected";
                    receivedString2.BorderBrush = System.Windows.Media.Brushes.Green;
                });

                while (true)
                {
                    try
                    {
                        //If the socket closes or crashes we loose the string and the catch is generated.
                        int closedCheck = 1 / responseData.Length;
                        Int32 bytes = stream.Read(data, 0, data.Length);
                        responseData = System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(data, 0, bytes);
                        Console.WriteLine(responseData);
                        Thread.Sleep(sleepTimer);

                        //Debug on the natives textbox to check if connected and incoming string
                        this.Dispatcher.Invoke(() =>
                        {
                            receivedString2.Text = responseData;
                        });

                        //Send string to keyboard method
                        if (splitterClicked == true && splitterChars.Length > 0)
                        {
                            foreach (string item in responseData.Split(splitterChars[0]))
                            {
                                Console.WriteLine("<" + item + ">");
                                if (wedgeClicked)
                                { qt.Enqueue(item); }
                                Thread.Sleep(splitterDelays);
                            }
                        }
                        else
                        {
                            if (wedgeClicked)
                            {
                                Thread.Sleep(splitterDelays);
                                qt.Enqueue(responseData);
                            }
                        }
                    }
                    catch
                    {
                        //Disable the closed socket
                        Console.WriteLine("Crasher activated!");
                        client2.Close();
                        stream.Close();
                        enableSockets(2);
                        break;
                    }
                }

            }
            catch
            {
                enableSockets(2);
            }
        }

        //Click handlers
        void socket0_clicked(object sender, RoutedEventArgs e)
        {
            //variables
            string server = IPone.Text;
            // An unparsable port becomes 0, and 0 is what gets saved and used.
            Int32.TryParse(PORTone.Text, out Int32 port);

            //Delegate function
            socket0 = new Thread(() => TCPreceiver0(server, port));

            //Save settings
            Properties.Settings.Default.socket0port = port;
            Properties.Settings.Default.socket0ip = server;
            // flushSettings reloads the text boxes from Settings and saves them, so the values
            // must be assigned to Settings first.
            flushSettings();

            if (socket0_conn.IsChecked == true)
            {
                //Conect
                socket0.Start();
                IPone.IsEnabled = false;
                PORTone.IsEnabled = false;
            }
            else
            {
                // client0 comes from the last connect. Closing it makes the receiver's blocked
                // Read fail before the thread is aborted.
                Console.WriteLine("Closed " + client0.GetHashCode());
                client0.Close();
                socket0.Abort();
                IPone.IsEnabled = true;
                PORTone.IsEnabled = true;
            }
        }
        void socket1_clicked(object sender, RoutedEventArgs e)
        {
            //variables
            string server = IPtwo.Text;
            Int32.TryParse(PORTtwo.Text, out Int32 port);

            //Delegate function
            socket1 = new Thread(() => TCPreceiver1(server, port));

            //Save settings
            Properties.Settings.Default.socket1port = port;
            Properties.Settings.Default.socket1ip = server;
            flushSettings();

            if (socket1_conn.IsChecked == true)
            {
                //Conect
                socket1.Start();
                IPtwo.IsEnabled = false;
                PORTtwo.IsEnabled = false;
            }
            else
            {
                Console.WriteLine("Closed " + client1.GetHashCode());
                client1.Close();
                socket1.Abort();
                IPtwo.IsEnabled = true;
                PORTtwo.IsEnabled = true;
            }
        }
        void socket2_clicked(object sender, RoutedEventArgs e)
        {
            //variables
            string server = IPthree.Text;
            Int32.TryParse(PORTthree.Text, out Int32 port);

            //Delegate function
            socket2 = new Thread(() => TCPreceiver2(server, port));

            //Save settings
            Properties.Settings.Default.socket2port = port;
            Properties.Settings.Default.socket2ip = server;
            flushSettings();

            if (socket2_conn.IsChecked == true)
            {
                //Conect
                socket2.Start();
                IPthree.IsEnabled = false;
                PORTthree.IsEnabled = false;
            }
            else
            {
                Console.WriteLine("Closed " + client2.GetHashCode());
                client2.Close();
                socket2.Abort();
                IPthree.IsEnabled = true;
                PORTthree.IsEnabled = true;
            }
        }

        //Click handler for wedge and suffix
        void wedgeEnable_Click(object sender, RoutedEventArgs e)
        {
            wedgeClicked = !wedgeClicked;
            Properties.Settings.Default.wedgeClickedBool = wedgeClicked;
            flushSettings();
        }
        private void suffixBtn_Click(object sender, RoutedEventArgs e)
        {
            // Cycles 1 to 5. flushSettings turns 5 into 0, so a saved value of 5 loads as no
            // suffix.
            suffixClicked++;
            Properties.Settings.Default.suffixClickedInt = suffixClicked;
            flushSettings();
        }
        private void flushSettings()
        {
            // The device ID and its hash are recomputed on every call.
            deviceId = GetMACAddress();
            Console.WriteLine("MAC ADDRESS: " + deviceId);
            licenseNo.Text = "Device ID: " + deviceId;
            
            // 32 uppercase hex characters, matching the upper-cased license response.
            md5deviceId = CreateMD5(deviceId);
            Console.WriteLine("DeviceID: " + deviceId + " MD5: " + md5deviceId);

            PORTone.Text = "" + Properties.Settings.Default.socket0port;
            IPone.Text = Properties.Settings.Default.socket0ip;
            PORTtwo.Text = "" + Properties.Settings.Default.socket1port;
            IPtwo.Text = Properties.Settings.Default.socket1ip;
            PORTthree.Text = "" + Properties.Settings.Default.socket2port;
            IPthree.Text = Properties.Settings.Default.socket2ip;

            wedgeClicked = Properties.Settings.Default.wedgeClickedBool;
            suffixClicked = Properties.Settings.Default.suffixClickedInt;

            splitterClicked = Properties.Settings.Default.splitterClickedBool;
            splitterChar.Text = Properties.Settings.Default.splitterCharContent;
            splitterDelay.Text = "" + Properties.Settings.Default.splitterDelayTime;
            splitterChars = Properties.Settings.Default.splitterCharContent;
            splitterDelays = Properties.Settings.Default.splitterDelayTime;

            // Each step sets the text that is typed after every item and the button label.
            if (suffixClicked == 1)
            {
                suffixChecked = "\n";
                this.Dispatcher.Invoke(() =>
                {
                    suffixBtn.Content = "<CR>";
                });
            }
            if (suffixClicked == 2)
            {
                suffixChecked = "\n\r";
                this.Dispatcher.Invoke(() =>
                {
                    suffixBtn.Content = "<CR><LF>";
                });
            }
            if (suffixClicked == 3)
            {
                suffixChecked = "\t";
                this.Dispatcher.Invoke(() =>
                {
                    suffixBtn.Content = "<TAB>";
                });
            }
            if (suffixClicked == 4)
            {
                suffixChecked = "\t\n";
                this.Dispatcher.Invoke(() =>
                {
                    suffixBtn.Content = "<TAB><CR>";
                });
            }
            if (suffixClicked == 5)
            {
                // 5 wraps back to "no suffix", so the next click lands on 1 again.
                suffixClicked = 0;
                suffixChecked = "";
                this.Dispatcher.Invoke(() =>
                {
                    suffixBtn.Content = "Suffix";
                });
            }
            if (suffixClicked > 0)
            {
                suffixBtn.Background = System.Windows.Media.Brushes.Orange;
                suffixBtn.FontStyle = FontStyles.Italic;
            }
            else
            {
                suffixBtn.Background = System.Windows.Media.Brushes.LightGray;
                suffixBtn.FontStyle = FontStyles.Normal;
            }
            if (wedgeClicked == true)
            {
                wedgeEnableBtn.Background = System.Windows.Media.Brushes.Orange;
                wedgeEnableBtn.FontStyle = FontStyles.Italic;
            }
            else
            {
                wedgeEnableBtn.Background = System.Windows.Media.Brushes.LightGray;
                wedgeEnableBtn.FontStyle = FontStyles.Normal;
            }
            // While splitting is on, the separator and delay boxes are locked. Their contents are
            // read only when splitting is toggled.
            if (splitterClicked == true)
            {
                splitEnableBtn.Background = System.Windows.Media.Brushes.Orange;
                splitEnableBtn.FontStyle = FontStyles.Italic;
                splitterChar.IsEnabled = false;
                splitterDelay.IsEnabled = false;
            }
            else
            {
                splitEnableBtn.Background = System.Windows.Media.Brushes.LightGray;
                splitEnableBtn.FontStyle = FontStyles.Normal;
                splitterChar.IsEnabled = true;
                splitterDelay.IsEnabled = true;
            }
            //Save settings
            Properties.Settings.Default.Save();
        }

        //Spllitter projections
        private void splitEnable_Click(object sender, RoutedEventArgs e)
        {
            splitterClicked = !splitterClicked;
            splitterChars = splitterChar.Text;
            // An unparsable delay becomes 0 ms.
            int.TryParse(splitterDelay.Text, out splitterDelays);
            Properties.Settings.Default.splitterClickedBool = splitterClicked;
            Properties.Settings.Default.splitterCharContent = splitterChars;
            Properties.Settings.Default.splitterDelayTime = splitterDelays;
            flushSettings();
        }

        //Closing parent window will also close sub windows
        private void mainwindow_closing(object sender, CancelEventArgs e)
        {
            // Saves the settings before the connections and threads are shut down.
            flushSettings();
            if (socket0 != null)
            {
                client0.Close();
            }
            if (socket1 != null)
            {
                client1.Close();
            }
            if (socket2 != null)
            {
                client2.Close();
            }
            if (licensing != null)
            {
                if (licensing.IsAlive)
                {
                    // licenseRunner never ends on its own, so it is aborted here.
                    licensing.Abort();
                }
            }
            Console.WriteLine("Closed");
            if (sendKeysQueueThread != null)
            {
                // Aborting this foreground thread lets the process exit.
                sendKeysQueueThread.Abort();
            }
        }

        //License upcoming license buttons
        void licenseBtn_Click(object sender, RoutedEventArgs e)
        {
            toggleLicenseWindow();
        }
        /// <summary>
        /// Hidden when the state is true. Every licenseLevels call toggles this too, so each
        /// license check flips the panel.
        /// </summary>
        void toggleLicenseWindow()
        {
            licenseButtonState = !licenseButtonState;
            if (licenseButtonState == false)
            {
                this.Dispatcher.Invoke(() =>
                {
                    licenseNo.Visibility = Visibility.Visible;
                    licenseNoBtn.Visibility = Visibility.Visible;
                    licenseBackground.Visibility = Visibility.Visible;
                    licenseComments.Visibility = Visibility.Visible;
                    copyDeviceId.Visibility = Visibility.Visible;
                });
            }
            else
            {
                this.Dispatcher.Invoke(() =>
                {
                    licenseNo.Visibility = Visibility.Hidden;
                    licenseNoBtn.Visibility = Visibility.Hidden;
                    licenseBackground.Visibility = Visibility.Hidden;
                    licenseComments.Visibility = Visibility.Hidden;
                    copyDeviceId.Visibility = Visibility.Hidden;
                });

            }
        }

        private void licenseNoBtn_Click(object sender, RoutedEventArgs e)
        {
            licenseRequest();
        }

        //MD5
        public static string CreateMD5(string input)
        {
            // Device ID hash used as the license key: uppercase hex MD5 of the ASCII bytes.
            using (System.Security.Cryptography.MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hashBytes.Length; i++)
                {
                    // "X2" gives two uppercase digits per byte, so 16 bytes become 32 characters.
                    sb.Append(hashBytes[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        private void licenseRequest()
        {
            DateTime todayDate = DateTime.Today;
            deviceId = GetMACAddress();
            DateTime local = Properties.Settings.Default.licenseFlushExpires;

            // Whole days from today to the stored offline expiry. It is negative once that date
            // has passed. After a successful check it is 20 that day and 0 twenty days later.
            int daysLeft = (int)(local - todayDate).Days;
            string licenseCommentsText = "";

            //Request license
            try
            {
                WebRequest req = WebRequest.Create(@"http://license-server.example/TCPWedge/license/lic.tiu");
                req.Credentials = CredentialCache.DefaultCredentials;

                WebResponse resp = req.GetResponse();
                using (Stream respStream = resp.GetResponseStream())
                {
                    // Upper-cased so the match against the uppercase hash ignores case in the
                    // response. The key may appear anywhere in it.
                    string respString = new StreamReader(respStream).ReadToEnd().ToUpper();
                    DateTime s = Properties.Settings.Default.licenseFlushExpires;
                    Console.WriteLine("License flushed last time: " + s);
                    Console.WriteLine("Days left: " + daysLeft);
                    string compProlicense = "P" + md5deviceId;
                    string compBasicLicense = "B" + md5deviceId;

                    // Pro is tested first, so a device listed both as "P" and "B" gets Pro.
                    if (respString.Contains(compProlicense))
                    {
                        softwareVersion.Content = "Pro license - v0.3";
                        licenseCommentsText = "Pro license is working properly";
                        licenseComments.Foreground = System.Windows.Media.Brushes.Green;
                        Properties.Settings.Default.licenseLevel = 1;
                        Console.WriteLine("CONTAINS!!!");
                        Console.WriteLine("LicenseLevel set to: " + Properties.Settings.Default.licenseLevel);
                        licenseLevels(1);
                        // Starts the periodic recheck if there is none yet, or restarts it if the
                        // previous thread has ended. Together the two checks keep at most one live
                        // runner.
                        if (licensing == null)
                        {
                            licensing = new Thread(licenseRunner);
                            licensing.Start();
                        }
                        if (licensing != null && licensing.IsAlive == false)
                        {
                            licensing = new Thread(licenseRunner);
                            licensing.Start();
                        }

                        // Each successful check resets the offline grace period to 20 days from
                        // today.
                        Properties.Settings.Default.licenseFlushExpires = System.DateTime.Today.AddDays(20);

                        this.Dispatcher.Invoke(() =>
                        {
                            licenseNo.Background = System.Windows.Media.Brushes.Green;
                            licenseBtn.Background = System.Windows.Media.Brushes.LightGreen;
                        });

                        // Seconds between rechecks; licenseRunner multiplies by 1000. 592000 s is
                        // about 6.85 days and still fits an int as 592,000,000 ms. The running
                        // thread uses a new value only after its current sleep.
                        Properties.Settings.Default.licensetimer = 592000;
                        flushSettings();
                    }
                    else if (respString.Contains(compBasicLicense))
                    {
                        softwareVersion.Content = "Basic license - v0.3";
                        licenseCommentsText = "Basic license is working properly";
                        licenseComments.Foreground = System.Windows.Media.Brushes.Green;
                        Properties.Settings.Default.licenseLevel = 2;
                        Console.WriteLine("CONTAINS!!!");
                        Console.WriteLine("LicenseLevel set to: " + Properties.Settings.Default.licenseLevel);
                        licenseLevels(2);
                        if (licensing == null)
                        {
                            licensing = new Thread(licenseRunner);
                            licensing.Start();
                        }
                        if (licensing != null && licensing.IsAlive == false)
                        {
                            licensing = new Thread(licenseRunner);
                            licensing.Start();
                        }

                        Properties.Settings.Default.licenseFlushExpires = System.DateTime.Today.AddDays(20);
                        this.Dispatcher.Invoke(() =>
                        {
                            receivedString1.Text = "Basic version";
                            receivedString2.Text = "Basic version";
                            licenseNo.Background = System.Windows.Media.Brushes.Green;
                            licenseBtn.Background = System.Windows.Media.Brushes.LightGreen;
                        });
                        // 30 * 60 = 1800 s, so a Basic license rechecks every 30 minutes.
                        Properties.Settings.Default.licensetimer = 30 * 60;
                        //Save settings
                        flushSettings();
                    }
                    else if (daysLeft >= 0)
                    {
                        licenseBtn.Background = System.Windows.Media.Brushes.Red;
                        softwareVersion.Content = "No valid license - " + daysLeft + " days left"; 
                        licenseCommentsText = "License expired. Contact DORNEMEX with Device ID for activation. \nThe software will be deactivated in " + daysLeft + " days";
                        licenseComments.Foreground = System.Windows.Media.Brushes.Red;
                        if (Properties.Settings.Default.licenseLevel == 1)
                        {
                            licenseLevels(1);
                        }

                        if (Properties.Settings.Default.licenseLevel == 2)
                        {
                            licenseLevels(2);
                        }
                        if (licensing == null)
                        {
                            licensing = new Thread(licenseRunner);
                            licensing.Start();
                        }
                        if (licensing != null && licensing.IsAlive == false)
                        {
                            licensing = new Thread(licenseRunner);
                            licensing.Start();
                        }
                    }

                    else
                    {
                        Console.WriteLine("Does not contain =(");
                        licenseLevels(0);
                    }

                }
                resp.Close();
            }
            catch (WebException)
            {
                Console.WriteLine("License error: Internet or server.");
                // Invoke is synchronous, so licenseCommentsText is already set when the text is
                // written below.
                this.Dispatcher.Invoke(() =>
                {
                    licenseCommentsText = "Unable to verify license. Please connect to internet and flush license.\nThe software will be deactivated in " + daysLeft + " days";
                    licenseComments.Foreground = System.Windows.Media.Brushes.Orange;
                    int checkFlushVariable = Properties.Settings.Default.licenseLevel;
                    // Offline, the last stored level is kept only while days remain. On day 0 it
                    // already falls to the else branch and everything is disabled.
                    if (daysLeft > 0)
                    {
                        licenseBtn.Background = System.Windows.Media.Brushes.Orange;
                        if (checkFlushVariable == 1)
                        {
                            licenseLevels(1);
                            softwareVersion.Content = "Flush PRO license within " + daysLeft + " days";
                        }
                        if (checkFlushVariable == 2)
                        {
                            licenseLevels(2);
                            softwareVersion.Content = "Flush BASIC license within: " + daysLeft + " days";
                        }
                        Console.WriteLine("Days still left but no license flush");
                        if (licensing == null)
                        {
                            licensing = new Thread(licenseRunner);
                            licensing.Start();
                        }
                        if (licensing != null && licensing.IsAlive == false)
                        {
                            licensing = new Thread(licenseRunner);
                            licensing.Start();
                        }
                    }
                    else if (daysLeft <= 0)
                    {
                        licenseNo.Background = System.Windows.Media.Brushes.Red;
                        licenseBtn.Background = System.Windows.Media.Brushes.Red;
                        licenseNo.Text = "Offline license overdue. Internet required";
                        licenseLevels(0);
                    }
                });
            }
            // Runs after both the online and offline paths, so the comment box always shows this
            // check's outcome.
            licenseComments.Document.Blocks.Clear();
            licenseComments.AppendText(licenseCommentsText);
        }
        void licenseRunner()
        {
            int hazred = Properties.Settings.Default.licensetimer;
            bool loopAround = true;
            while (loopAround)
            {
                // Sleeps first, because licenseRequest has just run when this thread is started.
                Thread.Sleep(hazred * 1000);
                // licenseRequest touches controls, so it runs on the UI thread.
                this.Dispatcher.Invoke(() => licenseRequest());
                hazred = Properties.Settings.Default.licensetimer;
            }
        }
        /// <summary>
        /// Level 1 enables all three sockets, level 2 only socket0, and level 0 disables all. Other
        /// values change no socket but still toggle the license panel. Always returns false.
        /// </summary>
        private bool licenseLevels(int licenseLevel)
        {
            this.Dispatcher.Invoke(() =>
            {
                if (licenseLevel == 1)
                {
                    socket0_conn.IsEnabled = true;
                    socket2_conn.IsEnabled = true;
                    socket1_conn.IsEnabled = true;
                }
                if (licenseLevel == 2)
                {
                    socket0_conn.IsEnabled = true;
                    socket1_conn.IsEnabled = false;
                    socket2_conn.IsEnabled = false;
                }

                if (licenseLevel == 0)
                {
                    licenseNo.Background = System.Windows.Media.Brushes.Red;
                    socket0_conn.IsEnabled = false;
                    socket1_conn.IsEnabled = false;
                    socket2_conn.IsEnabled = false;
                    licenseBtn.Background = System.Windows.Media.Brushes.Red;
                    softwareVersion.Content = "License inactive";
                }
            });
            toggleLicenseWindow();
            return false;
        }

        private void copyDeviceId_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // SetText throws on empty text and while another process holds the clipboard. Both
                // cases are ignored.
                System.Windows.Forms.Clipboard.SetText(deviceId);
            }
            catch
            {
            }
        }
    }
}
