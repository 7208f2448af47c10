/*
 * Reads positions from a GPS receiver on a serial port and offers a small dialog to choose the
 * port. Init builds the auto-center toggle and the dialog, then Connect opens the port and starts
 * a background thread running Run. Run reads raw bytes, cuts them into lines and turns each $GPGGA
 * sentence into a Location. That thread writes location, lastString and timeSinceLastFix, and the
 * user interface reads them through the public properties with no locking. Disconnect stops the
 * thread and closes the port, and the dialog's OK button runs Disconnect and then Connect on the
 * new port name.
 */
namespace Com.Galtetia
{
    using System;
    using System.Collections;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.IO;
    using System.Drawing.Imaging;
    using System.Globalization;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows.Forms;

	public class GpsDevice : System.Windows.Forms.Form {

		private Log log;

		private FileStream fs;
		private System.Threading.Thread thread;

		/// <summary>
		/// Run loops only while this is true; Connect sets it from whether the port opened, and
		/// Disconnect clears it to end the loop.
		/// </summary>
		bool connected = true;
		private string title = "GPS Configuration";
		private string slash = "" + Path.DirectorySeparatorChar;
		private System.Drawing.Icon icon;

		private string lastString = "";
		/// <summary>
		/// Holds received text not yet ended by a newline, so a sentence split across two reads is
		/// joined before parsing.
		/// </summary>
		private string bufferString = "";
		private int width = 300;
		private int height = 200;
		/// <summary>
		/// serialDelay is in seconds (10 ms poll). timeSinceLastFix grows by it on each poll while
		/// no data arrives, is reset to 0 on each fix and to 9999 on disconnect, so IsStale is true
		/// until a fix arrives and again once fixes stop for longer than timeout.
		/// </summary>
		private double serialDelay = 0.01;
		private double timeSinceLastFix = 9999;
		private double timeout = 10.0;

               [DllImport("Kernel32.dll", CharSet=CharSet.Ansi)]
               private static extern IntPtr CreateFile( string filename, [MarshalAs(UnmanagedType.U4)] FileAccess fileaccess, [MarshalAs(UnmanagedType.U4)] FileShare fileshare,
                                                                        int securityattributes, [MarshalAs(UnmanagedType.U4)] FileMode creationdisposition,
                                                                        int flags, IntPtr template);

		public GpsDevice( string _portName ) {
			Init( _portName );
		}

		public GpsDevice() {
			Init( "COM1" );
		}

		/// <summary>
		/// Each assignment adds the configure item, a separator and every control's menu item to
		/// the given menu, so setting it twice adds them twice.
		/// </summary>
		public MenuItem ParentMenu {
			set {
				parentMenu = value;

				MenuItem menuItem = new MenuItem( "&Configure GPS Device" );
				menuItem.Click += new EventHandler( HandleGeneralMenuClick );
				((Menu) parentMenu).MenuItems.Add( menuItem );
				menuItem = new MenuItem( "-" );
				((Menu) parentMenu).MenuItems.Add( menuItem );


				foreach( string key in controls.Keys ) {
					((Menu) parentMenu).MenuItems.Add( ((Com.Galtetia.Control) controls[key] ).MenuItem );
				}
			}
		}


		/// <summary>
		/// Control here resolves to Com.Galtetia.Control, declared in this namespace, not the
		/// Windows Forms type.
		/// </summary>
		public bool Autocenter {
			get {
				return ( ( Control ) controls[ "autocenter" ] ).Boolean;
			}
		}

		public bool Connected {
			get {
				return connected;
			}
		}

		public Location LastLocation {
			get {
				// Before any fix this is (0,0) from Init. Run assigns a fresh Location when the
				// position changes and does not alter the one already returned.
				return location;
			}
		}

		public string LastString {
			get {
				return lastString;
			}
		}

		public double TimeSinceLastFix {
			get {
				return timeSinceLastFix;
			}
		}

		/// <summary>
		/// The text box is the only store of the port name. An edit takes effect on the next
		/// Connect, which the dialog's OK makes.
		/// </summary>
		private string PortName {
			get {
				return portName.Text;
			}
			set {
				portName.Text = value;
			}
		}

		private TextBox portName;
		private Location location;
		public Hashtable controls;
		private MenuItem parentMenu;

		/// <summary>
		/// The log must exist before InitializeComponent logs, and the port text box it creates
		/// must exist before Connect reads its text.
		/// </summary>
		public void Init( string _portName ) {

			log = new Log( Log.NOTICE );
			location = new Location(0,0);
			controls = new Hashtable();
			controls.Add( "autocenter", new Control( "&Auto-center", false, 0, new EventHandler( HandleGeneralMenuClick ) ) );

			InitializeComponent( _portName );
			Connect();
		}

	    /// <summary>
	    /// Menu items are told apart by their text: the configure item opens this form as a modal
	    /// dialog, and any other item flips the control whose menu text matches.
	    /// </summary>
	    protected void HandleGeneralMenuClick(object sender, EventArgs e) {
		
		string text = ((MenuItem) sender).Text;
		log.Debug( "Got File menu event:" + text );

		if( text == "&Configure GPS Device" ) {
			ShowDialog();
		}
		else {
			foreach( string key in controls.Keys ) {
				if( text == ((Control) controls[ key ] ).MenuItem.Text ) {
					log.Debug( "Toggling " + key);
					((Control) controls[ key ] ).Boolean = !(((Control) controls[ key ] ).Boolean);
					((Control)controls[ key ] ).MenuItem.Checked = ((Control) controls[ key ] ).Boolean;
				}
			}
		}
	}

		public void Run() {
			log.Debug( "GPS: Thread running" );

			while( connected ) {
				log.Debug( "GPS: Still connected" );
				try {
					byte[] SerialIn = new byte[8192];

					log.Debug( "Reading from filestream" );

					if( fs.CanRead ) {
						log.Debug( "GPS: initiating Serial callback request..." );

						// The read has no callback. The loop below polls every serialDelay
						// seconds, stops waiting if connected is cleared, and adds the delay to
						// timeSinceLastFix on each poll, making it an approximate count of
						// seconds.
						IAsyncResult r = fs.BeginRead( SerialIn, 0, 8192, null, null );
						log.Debug( "GPS: Serial callback request successfully initiated..." );
			
						while( ( ! r.IsCompleted ) && connected ) {
							Thread.Sleep( (int)( serialDelay * 1000 ) );
							timeSinceLastFix += serialDelay;
						}

						int len = fs.EndRead( r );

						StringBuilder sb = new StringBuilder( 8192 );
						ASCIIEncoding encoding = new ASCIIEncoding();

						sb.Append( encoding.GetString( SerialIn, 0, len ) );

						bufferString += sb.ToString();

						log.Debug( "GPS: " + len + " bytes read [" + sb.ToString() + "]  Looking for matches" );
				
						log.Debug( "Analysing buffer [" + bufferString + "]" );

						while( bufferString.IndexOf( "\n" ) >= 0 ) {

							// The character before the newline is dropped as the carriage return:
							// "AB\r\nC" gives cutpoint 3, line "AB", and leaves "C" in the buffer.
							// Math.Max keeps a newline at index 0 from giving a negative length.
							int cutpoint = bufferString.IndexOf( "\n" );

							string line = bufferString.Substring( 0, Math.Max( cutpoint-1, 0 ) );

							log.Notice( "GPS: NMEA line [" + line + "] found" );

							// Assume \r\n
							bufferString = bufferString.Substring( cutpoint + 1 );

							// The time field must be exactly six characters, as in 123519.
							// Latitude has two degree digits and longitude three, each followed by
							// minutes up to the next comma.
							Regex gpggaRe = new Regex( @"^\$GPGGA,(..)(..)(..),(..)(.+?),([NS]),(...)(.+?),([EW]),.+$" );

							Match m = gpggaRe.Match( line );

							if( m.Success ) {

								Group hr = m.Groups[1];
								Group min = m.Groups[2];
								Group sec = m.Groups[3];

								Group y1 = m.Groups[4];
								Group y2 = m.Groups[5];
								Group nors = m.Groups[6];

								Group x1 = m.Groups[7];
								Group x2 = m.Groups[8];
								Group eorw = m.Groups[9];

								lastString = "GPS: Time:" + hr + ":" + min + ":" + sec + 
									     " Lat:" + y1 + "-" + y2 + nors + 
									     " Lon:" + x1 + "-" + x2 + eorw;

								log.Notice( "GPS: GPGGA Line received: " + lastString );

								log.Debug( lastString );

								// 4807.038,N gives 48 + 7.038/60 = 48.1173, read with a dot whatever
								// the locale. A parse failure goes to the outer catch, and lines left
								// in bufferString are handled after the next read.
								Location newLocation = new Location( double.Parse( "" + x1, CultureInfo.InvariantCulture ) + double.Parse( "" + x2, CultureInfo.InvariantCulture )/60,
								                                     double.Parse( "" + y1, CultureInfo.InvariantCulture ) + double.Parse( "" + y2, CultureInfo.InvariantCulture )/60 );

								// South and west become negative, so 01131.000,W gives -(11 +
								// 31.000/60) = -11.5167.
								if( "" + nors == "S" ) {
									newLocation.y *= -1;
								}

								if( "" + eorw == "W" ) {
									newLocation.x *= -1;
								}

								// Any matching sentence counts as a fix and resets the age, even
								// when the position is unchanged.
								timeSinceLastFix = 0;

								// The stored Location is replaced only when a coordinate differs
								// exactly, so identical fixes leave the same object in place.
								if( ( newLocation.x != location.x ) || ( newLocation.y != location.y ) ) {

									log.Notice( "GPS: Location updated" );

									location = new Location( newLocation );
								}
							}
						}
					}
					else {
						log.Debug( "GPS: Can't read from GPS filestream" );
					}
				}
				catch {
					// Any failure, including a number that does not parse, pauses one second, and
					// the loop then tries again while still connected.
					log.Notice( "GPS: Failed to read.  Sleeping for a sec..." );
					Thread.Sleep( 1000 );
				}
				finally {
				}

			}

			log.Notice( "GPS: thread stopped running" );
		}

		public bool IsStale() {
			if ( timeSinceLastFix > timeout ) {
				return true;
			}
			else {
				return false;
			}
		}

	public void Connect() {

			// The \\.\ prefix names the port in the Win32 device namespace, which also reaches
			// ports above COM9.
			log.Notice( "GPS: Connecting to [" + portName.Text + "]" );
			try {
				fs = new FileStream( (IntPtr) 
			                        (IntPtr) CreateFile( "\\\\.\\" + portName.Text, 
					                                        FileAccess.ReadWrite, 
						                                FileShare.ReadWrite, 
						                                (int) 0x00000000L, 
						                                FileMode.Open, 
						                                (int) 0x00000000L, 
						                                (IntPtr) 0x00000000L), FileAccess.ReadWrite );
				connected = true;
				log.Notice( "GPS Connected on port " + portName.Text );
			} catch {
				log.Notice( "GPS: Failed to connect to port " + portName.Text );
				connected = false;
			} finally {
  			}

			// The thread is started even when opening failed; with connected false, Run ends at
			// once.
			thread = new System.Threading.Thread(new ThreadStart( Run ) );
			thread.Start();
		}
	
		public void Disconnect() {

			log.Notice( "GPS: Disconnecting..." );

			// connected is cleared first so Run's loops end. The age is set past the timeout so
			// IsStale reports true at once. The stream is closed only after Join, once the thread
			// no longer reads it.
			connected = false;
			timeSinceLastFix = 9999;

			if ( thread != null ) {
				log.Notice( "GPS: Aborting thread" );
				thread.Abort();
				thread.Join();
				log.Notice( "GPS: Thread aborted" );
			}

			log.Notice( "GPS: Disconnected" );

			if ( fs != null ) {
				fs.Close();
			}
		}

		private void InitializeComponent( string _portName ) {

			icon = new System.Drawing.Icon(".." + slash + "images" + slash + "galtetia.ico"  );
	                Icon = icon;

			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(width, height);
			this.Name = title;
			this.Text = title;

			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterScreen;

			System.Windows.Forms.Label l = new System.Windows.Forms.Label();
			l.Text = "COM Port:";
			l.SetBounds( 10, 10, 90, 20 );
			this.Controls.Add( l );

			portName = new TextBox();
			portName.Text = _portName;
			portName.Location = new Point( 100, 10 );
			this.Controls.Add( portName );

			log.Debug( "Portname set to" + this.PortName );

			Button okButton = new Button();
			okButton.DialogResult = DialogResult.OK;
			okButton.Text = "OK";
			okButton.Location = new Point(10,100);
			okButton.Click += new EventHandler(this.ButtonClick);
			this.Controls.Add( okButton );
		}

		/// <summary>
		/// Hiding keeps the form for reuse. OK reconnects on the port typed in the text box.
		/// </summary>
		private void ButtonClick( object sender, EventArgs e ) {
			this.Hide();
			// Disconnect runs first so the old thread has ended and the old stream is closed
			// before Connect starts new ones.
			Disconnect();
			Connect();
		}

		// Tidy up when exiting
		protected override void Dispose( bool disposing ) {
			
			if( disposing ) {
				log.Notice( "GPS: Disposing..." );
				Disconnect();
				log.Notice( "GPS: Finishing disposing" );
			}

			log.Notice( "GPS: Calling base dispose method" );
			base.Dispose( disposing );
			log.Notice( "GPS: Base dispose method returned" );
		}

		/// <summary>
		/// With auto-center off the result is gps-this, {, "  autocenter:False;", }, and a blank
		/// line, each ending in \r\n. Keys follow Hashtable order, which is not sorted.
		/// </summary>
		public string GetConfig() {
			string config = "";
	
			config += "gps-this\r\n";
			config += "{\r\n";

			foreach( string key in controls.Keys ) {
				config += "  " + key + ":" + ((Control) controls[ key ] ).Boolean + ";\r\n";
			}
			config += "}\r\n";
			config += "\r\n";

			return config;
		}
	}

	/// <summary>
	/// Pairs a boolean setting with a check-marked menu item whose click handler comes from the
	/// owner; the Boolean setter keeps the check mark matching the value.
	/// </summary>
	class Control {

		int integer;
		bool boolean;
		MenuItem menuItem;
		string text = "";

		public Control( string menuItemText, bool _boolean, int _integer, EventHandler handler ) {
			boolean = _boolean;
			menuItem = new MenuItem( menuItemText );
			menuItem.Checked = boolean;
			menuItem.Click += handler;
		}

		public Control( string menuItemText, bool _boolean, int _integer, EventHandler handler, string _text ) {
			boolean = _boolean;
			text = _text;
			menuItem = new MenuItem( menuItemText );
			menuItem.Checked = boolean;
			menuItem.Click += handler;
		}

		public string Text {
			set {
				text = value;
			}

			get {
				return text;
			}
		}

		public MenuItem MenuItem {
			set {
				menuItem = value;
			}

			get {
				return menuItem;
			}
		}

		public int Integer {
			set {
				integer = value;
			}

			get {
				return integer;
			}
		}

		public bool Boolean {
			get {
				return boolean;
			}
			set {
				boolean = value;
				menuItem.Checked = boolean;
			}
		}
	}

}
