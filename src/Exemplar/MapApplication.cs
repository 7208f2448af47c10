/*
 * A Windows Forms main window that draws a zoomable, pannable map from background JPEG images,
 * vector map folders and CSV overlays found under relative data folders, and can add a GPS
 * position marker. The constructor loads those lists, builds the option controls and menus, then
 * reads a line-based config file that toggles maps, overlays and layers and sets camera values;
 * the same settings are written back on Save and on dispose. Every change to the view goes through
 * UpdateView, which marks the view changed and invalidates the window, and HandlePaint then
 * rebuilds a back buffer and copies it to the screen. Mouse-wheel zooms first scale the last full
 * render and ask for a real redraw after a 500 ms timer. A background thread polls the GPS device
 * once a second and posts a redraw to the window thread when the fix or its staleness changes.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Threading;

using Com.Galtetia;

namespace Exemplar
{
	public class MapApplication : Form
	{
		/// <summary>
		/// The separator is kept as a string so it can be joined into the relative paths below with
		/// plain concatenation.
		/// </summary>
		private static string slash = ""+Path.DirectorySeparatorChar;
		/// <summary>
		/// Static because Main uses it before any instance exists; ".." is resolved against the
		/// current directory, which Main sets to the executable's folder.
		/// </summary>
		private static string configBasedir = ".." + slash + "config" + slash;
		private string imageBasedir = ".."+slash + "data"+slash + "image"+slash;
		private string dataBasedir = ".."+slash + "data"+slash + "vector"+slash;
		private string overlayBasedir = ".."+slash + "data"+slash + "overlay"+slash;

		private Log log;

		private MainMenu mainMenu;
		private MenuItem layersMenu;
		private MenuItem gpsMenu;

		/// <summary>
		/// These start as the initial client size and HandleResize keeps them in step; drawing,
		/// grid and click maths use these fields rather than ClientSize.
		/// </summary>
		private int width = 640;
		private int height = 480;

		private Icon icon;

		/// <summary>
		/// Filled once by the constructor; menus, paint, toggles and WriteConfig all walk these
		/// same lists in their stored order.
		/// </summary>
		private ArrayList imageList;
		private ArrayList mapList;
		private ArrayList overlayList;
		/// <summary>
		/// Shared with every Map built in GetMapList, and used by the layer menu handlers and
		/// UpdateLayerMenu.
		/// </summary>
		private LayerInfo layerInfo;

		/// <summary>
		/// Opened with Process.Start by the Help menu's Website and Discussion Forum items.
		/// </summary>
		private string websiteUrl = "http://maps.example/?useCase=viewProduct&product=exemplarMap";
		private string forumUrl = "http://maps.example/forum/?board=2.0";
		/// <summary>
		/// Target of Save and of the write done on dispose; ReadConfig sets it to whatever file
		/// name it was given, even one that does not exist yet.
		/// </summary>
		private string lastFilename = "";

		private SaveFileDialog fd;

		/// <summary>
		/// Option controls keyed by short names such as "gps" and "grid"; the same keys are written
		/// as properties of the camera block and matched again when the config is read.
		/// </summary>
		private Hashtable controls;

		/// <summary>
		/// zoomDefault is the starting zoom of the camera; zoomRate is the factor applied per
		/// PageUp or PageDown press.
		/// </summary>
		private double zoomDefault = 50;
		private double zoomRate = 1.1;

		private Splash splash;

		private StatusBar statusBar;
		private StatusBarPanel statePanel;

		private GpsDevice gpsDevice;

		// GPS Monitoring thread
		private Thread gpsThread;

		/// <summary>
		/// Volatile because the GPS thread and the render timer read it; HandlePaint holds it true
		/// while it draws so neither asks for a redraw mid-paint.
		/// </summary>
		private volatile bool painting = false;

		private int lastHeight = -1;
		private int lastWidth = -1;

		/// <summary>
		/// Holds the last rendered view; HandlePaint replaces it whenever the view changed, and
		/// printing draws from it.
		/// </summary>
		private Bitmap backBuffer;

		private ToolBar toolBar;
		
		/// <summary>
		/// Passed to every Map and Overlay constructor and queried by Find and FindNext.
		/// </summary>
		private LocationIndex locationIndex;
		/// <summary>
		/// Number of the current match for the find text; it is set to -1 after a miss so
		/// FindNext's pre-increment restarts at match 0.
		/// </summary>
		private int findIndex;
		private FindDialog findDialog;
		private string findString = "";

		/// <summary>
		/// Non-null only while a wheel zoom is waiting for its full render.
		/// </summary>
		private System.Timers.Timer fullRenderTimer;
		
		/// <summary>
		/// A copy of the last full render and the camera it was drawn with; fast renders scale this
		/// bitmap by the ratio of zooms instead of redrawing the maps.
		/// </summary>
		private Bitmap lastFullRenderBitmap;
		private Camera lastFullRenderCamera;

		/// <summary>
		/// changedView is true until a paint has rebuilt the back buffer; fullRender is false
		/// between a wheel zoom and the timer tick that follows it.
		/// </summary>
		private bool changedView = true;
		private bool fullRender = true;
		
		/// <summary>
		/// Dispose runs both from OnClosing and from the base form's own disposal, so this flag
		/// keeps the config write and cleanup to one pass.
		/// </summary>
		private bool hasBeenDisposed;

		private Camera camera;


		/// <summary>
		/// The order of steps matters: layerInfo and locationIndex must exist before the lists that
		/// pass them to Map and Overlay, the status panel before anything that writes to it, the
		/// lists and controls before AddMenus, and the camera before ReadConfig sets zoom and
		/// location through it.
		/// </summary>
		public MapApplication(string configFile) : base()
		{
			log = new Log(Log.NOTICE);
			
			locationIndex = new LocationIndex();
			// A small placeholder so the first HandlePaint has a bitmap to dispose before it makes
			// one at client size.
			backBuffer = new Bitmap(10,10);


			log.Notice("Application started");

			splash = new Splash("Exemplar Map", ".."+slash+"images"+slash+"splashScreen.png", 300, 200);
			splash.Show();
			Application.DoEvents();


			splash.Status = "Creating layer info";
			layerInfo = new LayerInfo();


			splash.Status = "Initialising component";
			InitializeComponent();

			splash.Status = "Getting image list";
			GetImageList();

			splash.Status = "Getting map list";
			GetMapList();

			splash.Status = "Getting overlay list";
			GetOverlayList();
			
			splash.Status = "Setting Camera defaults";
			// Default view before the config is read; a camera block in the file overrides both
			// values.
			camera = new Camera(new Location(-4,54),zoomDefault);

			splash.Status = "Creating option controls";
			CreateControls();

			splash.Status = "Adding menus";
			AddMenus();


			// Open our config file
			splash.Status = "Reading file: "+configFile;
			// Reading after the menus exist lets layer long names rebuild the layer menu, and the
			// gps option read here decides the check just below.
			ReadConfig(configFile);

			// Start various services if necessary
			if ((bool)((Com.Galtetia.Control)controls["gps"]).Boolean) EnableGps();
			

			// The splash is only hidden here; Dispose disposes it.
			splash.Hide();
		}


		/// <summary>
		/// Zoom is applied by the camera, then clamped to the range 0.78125 to 102400, which is 50
		/// divided by 2^6 and 50 times 2^11, so wheel doubling and halving from the default lands
		/// on both limits exactly. Only an in-range value calls UpdateView; a clamped one is logged
		/// and does not redraw by itself.
		/// </summary>
		private double Zoom
		{
			get
			{
				return camera.Zoom;
			}
			set
			{
				camera.Zoom = value;
				if (camera.Zoom > 102400)
				{
					camera.Zoom = 102400;
					log.Notice("Zoom values > 102400 not supported");
				}
				else if (camera.Zoom < 0.78125)
				{
					camera.Zoom = 0.78125;
					log.Notice("Zoom values < 0.78125 not supported");
				}
				else
				{
					UpdateView();
				}
			}
		}


		
		/// <summary>
		/// The current directory is set to the executable's folder so every relative path resolves
		/// from there. With arguments, only the last one is used as the config file; with none,
		/// config.fem in the config folder is used.
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{
			Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory.ToString());

			if (args.Length==0)
			{
				Application.Run(new MapApplication(configBasedir + "config.fem"));
			}
			else
			{
				Application.Run(new MapApplication(args[args.Length-1]));
			}
		}

		/// <summary>
		/// The device's port name comes from the gps control's text, which CreateControls sets to
		/// "COM1". The device is given the GPS menu as its parent, and the monitor thread then runs
		/// GpsMonitor until the device reports it is no longer connected.
		/// </summary>
		private void EnableGps()
		{
			// Open a connection to the gps device
			splash.Status = "Attempting to connect to GPS Device: "+((Com.Galtetia.Control)controls["gps"]).Text;

			gpsDevice = new GpsDevice(((Com.Galtetia.Control)controls["gps"]).Text);

			// Now that we have a gps device, open the menu
			gpsMenu.Enabled = true;
			
			gpsDevice.ParentMenu = gpsMenu;

			// Now we can start up our monitoring service		
			gpsThread = new System.Threading.Thread(new ThreadStart(this.GpsMonitor));
			gpsThread.Start();  
		}

		/// <summary>
		/// Clearing the menu items removes the entries the old device added through ParentMenu; the
		/// thread is aborted only if it is still running.
		/// </summary>
		private void DisableGps()
		{
			// Close the menu, and take out the items of the device that goes, as EnableGps adds
			// those of the next one
			gpsMenu.Enabled = false;
			gpsMenu.MenuItems.Clear();
			
			// Stop our gps device
			log.Notice("MainApplication: Disabling GPS Device...");
			if (gpsDevice!=null)
			{
				log.Notice("MainApplication: Disposing of GPS Device...");
				gpsDevice.Dispose();
			}
			
			// Stop our monitoring thread
			log.Notice("MainApplication: Aborting GPS Device monitor thread...");
			if (gpsThread!=null && gpsThread.IsAlive) gpsThread.Abort();
		}



		
		// Called by our monitoring thread
		private void GpsMonitor()
		{
			// Starting from (0,0) means the first fix anywhere else counts as a change and
			// triggers a redraw.
			Location lastLocation = new Location(0,0);

			bool redraw = false;
			bool lastState = false;

			// The loop ends as soon as the device field is null or the device reports it is
			// disconnected, which ends the thread.
			while (gpsDevice!=null && gpsDevice.Connected)
			{
				if (!lastLocation.Equals(gpsDevice.LastLocation))
				{
					lastLocation = new Location(gpsDevice.LastLocation);
					redraw = true;
				}

				// A change of staleness alone also redraws, as HandlePaint colours the GPS marker
				// red when stale and light green otherwise.
				if (lastState!=gpsDevice.IsStale()) redraw = true;
				lastState = gpsDevice.IsStale();
				

				// While a paint is running, or before the window exists, the redraw stays pending
				// for the next one-second tick. The window's own thread makes it.
				if (redraw && !painting && IsHandleCreated) 
				{
					// BeginInvoke posts UpdateView to the window's thread and returns at once, so
					// this thread never touches the form directly.
					BeginInvoke(new MethodInvoker(UpdateView));
					redraw = false;
				}
				
				// Test every second now
				log.Debug("GPS Monitor still going.  Sleeping for 1s.");
				Thread.Sleep(1000);
			}
		}



	


		/// <summary>
		/// Each control gets a menu label, a starting true or false, a number and the shared click
		/// handler; the gps control also carries the port name as its text. HandleGeneralMenuClick
		/// finds a control by comparing a clicked label with its menu item's text, so labels must
		/// stay unique. Options menu and config order follow the Hashtable's key order, not the
		/// order added here.
		/// </summary>
		private void CreateControls()
		{
			controls = new Hashtable();

			// Add option controls
			controls.Add("fullDetail", new Com.Galtetia.Control("Show &Full Detail", false, 0, new EventHandler(HandleGeneralMenuClick)));
			controls.Add("dataBox", new Com.Galtetia.Control("Show &Data Box", false, 0, new EventHandler(HandleGeneralMenuClick)));
			controls.Add("crosshairs", new Com.Galtetia.Control("Show &Crosshairs", true, 5, new EventHandler(HandleGeneralMenuClick)));
			controls.Add("grid", new Com.Galtetia.Control("Show &Grid", false, 0, new EventHandler(HandleGeneralMenuClick)));
			controls.Add("smoothingmode", new Com.Galtetia.Control("&Antialiasing", true, 0, new EventHandler(HandleGeneralMenuClick)));

			controls.Add("gps", new Com.Galtetia.Control("&Enable GPS (experimental - see help)", false, 0, new EventHandler(HandleGeneralMenuClick), "COM1"));
		}
		

		
		/// <summary>
		/// Files are sorted by name and only the first image starts visible. If any step throws,
		/// the warning is logged and the list keeps the images loaded before the failure.
		/// </summary>
		private void GetImageList()
		{

			imageList = new ArrayList();
			
			try
			{
				// First scan through the map directory for available maps
				string[] filenames = Directory.GetFiles( imageBasedir, "*.jpg");
				
				log.Debug(filenames.Length + " image datasets found in: " + overlayBasedir);

				Array.Sort(filenames);
				
				bool first = true;
				foreach (string filename in filenames)
				{
					log.Notice("Loading background ["+filename+"]");
					BgImage image = new BgImage(filename);
					image.Visible = first;
					imageList.Add(image);

					first = false;
				}
			}
			catch (Exception e)
			{
				log.Warning("Failed to read background files:"+e.ToString());
			}
			finally
			{
			}
		}	
		
		/// <summary>
		/// Each subdirectory of the vector folder becomes one Map, sorted by path, and is built
		/// with the shared layer info and location index. A failure is logged as an error and
		/// leaves the maps already added.
		/// </summary>
		private void GetMapList()
		{
			mapList = new ArrayList();
			
			try
			{
				// First scan through the map directory for available maps
				string[] mapNames = Directory.GetDirectories( dataBasedir, "*");
				
				log.Debug(mapNames.Length + " map datasets found.");

				Array.Sort(mapNames);
				
				foreach (string mapName in mapNames)
				{
					// The name is the text after the last separator; for a folder path ending in
					// "vector" + slash + "roads" this gives "roads".
					string m = mapName.Substring(mapName.LastIndexOf(slash)+1);
					log.Debug("Found vector map directory [" + mapName + "]");
					mapList.Add(new Map(dataBasedir, m, layerInfo, locationIndex));
				}
			}
			catch (Exception e)
			{
				log.Error("Failed to open data directory:"+e.ToString());
			}
			finally
			{
			}
		}	
		
		/// <summary>
		/// Overlays are taken in the order GetFiles returns them, unsorted, and that order decides
		/// how their panels stack down the screen in HandlePaint.
		/// </summary>
		private void GetOverlayList()
		{
			overlayList = new ArrayList();

			try
			{
				// First scan through the overlay directory for available maps
				string[] filenames = Directory.GetFiles( overlayBasedir, "*.csv");
				
				log.Debug(filenames.Length + " overlay datasets found in: " + overlayBasedir);
				
				foreach (string filename in filenames)
				{
					Overlay o = new Overlay(filename, locationIndex);
					log.Notice("Enabled overlay ["+o.Name+"]");
					overlayList.Add(o);
				}
			}
			catch (Exception e)
			{
				log.Warning("Failed to read overlay files:"+e.ToString());
			}
			finally
			{
			}
		}


	

		
	
		/// <summary>
		/// Images, maps and overlays supply their own menu items, and their click handlers find the
		/// object again by comparing the item text with its Name. The layers menu starts with All,
		/// None and a separator; UpdateLayerMenu appends one item per available layer after them.
		/// </summary>
		private void AddMenus()
		{
			MenuItem mi;

			log.Debug("Adding Menus");

			log.Debug("Adding Main Menu");
			mainMenu = new MainMenu();

			// Add File Menu
			log.Debug("Adding File Menu");
			MenuItem fileMenu = mainMenu.MenuItems.Add("&File");

			mi = new MenuItem("&Open");
			fileMenu.MenuItems.Add(mi);
			mi.Click +=new EventHandler(HandleGeneralMenuClick);
			
			mi = new MenuItem("&Save");
			fileMenu.MenuItems.Add(mi);
			mi.Click +=new EventHandler(HandleGeneralMenuClick);
			
			mi = new MenuItem("Save &As..");
			fileMenu.MenuItems.Add(mi);
			mi.Click +=new EventHandler(HandleGeneralMenuClick);
		
			mi = new MenuItem("&Print");
			fileMenu.MenuItems.Add(mi);
			mi.Click +=new EventHandler(HandleGeneralMenuClick);
	
			mi = new MenuItem("E&xit");
			fileMenu.MenuItems.Add(mi);
			mi.Click +=new EventHandler(HandleGeneralMenuClick);


			// Add Find Menu
			log.Debug("Adding Find Menu");
			MenuItem findMenu = mainMenu.MenuItems.Add("F&ind");

			mi = new MenuItem("&Find..");
			findMenu.MenuItems.Add(mi);
			mi.Click +=new EventHandler(HandleGeneralMenuClick);

			
		
			// Add Maps Menu
			log.Debug("Adding Maps Menu");
			MenuItem mapMenu = mainMenu.MenuItems.Add("&Maps");
			
			// Add Background Map Menu
			log.Debug("Adding Background Maps Menu");
			MenuItem bgImageMenu = mapMenu.MenuItems.Add("&Background Maps");
			
			foreach (BgImage image in imageList)
			{
				bgImageMenu.MenuItems.Add(image.menuItem);
				image.menuItem.Click += new EventHandler(HandleBgImageMenuClick);
			}
			
			// Add Vector Map Menu
			log.Debug("Adding Vector Maps Menu");
			MenuItem vectorMapMenu = mapMenu.MenuItems.Add("&Vector Maps");
		
			
	
			// Add Vector Layer Menu
			log.Debug("Adding Layers Menu");
			layersMenu = vectorMapMenu.MenuItems.Add("&Layers");

			mi = new MenuItem("&All");
			mi.Click += new EventHandler(HandleLayerMenuClick);
			layersMenu.MenuItems.Add(mi);

			mi = new MenuItem("&None");
			mi.Click += new EventHandler(HandleLayerMenuClick);
			layersMenu.MenuItems.Add(mi);

			
			// Layer items added later by UpdateLayerMenu appear below this separator.
			layersMenu.MenuItems.Add("-");

			// Add separator
			vectorMapMenu.MenuItems.Add("-");
			
			// Add Map List
			foreach (Map map in mapList)
			{
				log.Debug("Adding Base Maps Menu for " + map.Name);
				vectorMapMenu.MenuItems.Add(map.menuItem);
				map.menuItem.Click += new EventHandler(HandleMapMenuClick);
			}
			log.Debug("Adding Base Maps Menu complete");
			
			// Add Overlay Map Menu
			log.Debug("Adding Overlay Maps Menu");

			mi = mapMenu.MenuItems.Add("&Overlay Maps");

			// Add Overlay List
			foreach (Overlay overlay in overlayList)
			{
				mi.MenuItems.Add(overlay.menuItem);
				overlay.menuItem.Click += new EventHandler(HandleOverlayMenuClick);
			}

			
			// Add Options Menu
			log.Debug("Adding Options Menu");
			MenuItem optionsMenu = mainMenu.MenuItems.Add("&Options");
			foreach(string key in controls.Keys)
			{
				optionsMenu.MenuItems.Add(((Com.Galtetia.Control)controls[key]).MenuItem);
			}

			
			gpsMenu = mainMenu.MenuItems.Add("&GPS");
			// The GPS menu starts enabled only when the gps option is on; EnableGps and DisableGps
			// change it later.
			gpsMenu.Enabled = (bool)((Com.Galtetia.Control)controls["gps"]).Boolean;
			
			
			// Add Help Menu
			MenuItem helpMenu = mainMenu.MenuItems.Add("&Help");

			mi = new MenuItem("Exemplar Map &Help");
			mi.Click += new EventHandler(HandleGeneralMenuClick);
			helpMenu.MenuItems.Add(mi);

			mi = new MenuItem("&Website");
			mi.Click += new EventHandler(HandleGeneralMenuClick);
			helpMenu.MenuItems.Add(mi);

			mi = new MenuItem("Discussion &Forum");
			mi.Click += new EventHandler(HandleGeneralMenuClick);
			helpMenu.MenuItems.Add(mi);

	

			Menu = mainMenu;

			BackColor = Color.LightGray;
		}







		/// <summary>
		/// Buttons are identified by their index, which follows the order they are added in
		/// InitializeComponent: Open, Save, Save As, Print. Any other index is logged as a warning.
		/// </summary>
		private void HandleToolBarClick(object sender, ToolBarButtonClickEventArgs e)
		{
			string name = e.Button.Text;
			log.Notice("Button ["+name+"] pressed");
			
			// Evaluate the Button property to determine which button was clicked.
			switch(toolBar.Buttons.IndexOf(e.Button))
			{
				case 0:
					// Open
					Open();
					break;
				
				case 1:
					// Save
					Save();
					break;

				case 2:
					// Save As
					SaveAs();
					break;

				case 3:
					// Print
					Print();
					break;

				default :
					log.Warning("Un-mapped button pressed");
					break;
			}
		}
		
		/// <summary>
		/// The item's check is flipped first, then the map whose Name equals the item text is
		/// toggled, which also rebuilds the layer menu.
		/// </summary>
		private void HandleMapMenuClick(object sender, System.EventArgs e)
		{
			string label = ((MenuItem)sender).Text;
			
			((MenuItem)sender).Checked = !((MenuItem)sender).Checked;

			log.Debug("Toggling Vector Map [" + label + "]");
			
			ToggleMap(label);
			UpdateView();
		}	
		
		private void HandleOverlayMenuClick(object sender, System.EventArgs e)
		{
			string label = ((MenuItem)sender).Text;
			
			log.Notice("Toggling Overlay: [" + label + "]");
			
			ToggleOverlay(label);
			UpdateView();
		}	

		/// <summary>
		/// Every image whose Name equals the label flips visibility, so several backgrounds can be
		/// visible and all are painted in list order.
		/// </summary>
		private void HandleBgImageMenuClick(object sender, System.EventArgs e)
		{
			string label = ((MenuItem)sender).Text;
			
			log.Debug("Toggling BG Image: " + label);

			foreach (BgImage image in imageList)
			{
				log.Debug("Considering " + image.Name + " against [" + label +"]");
				if (image.Name == label)
				{
					image.Visible = !image.Visible;
					log.Debug("BG Image " + image.Name + " visibility is now: " + image.Visible);
				}
			}
			
			UpdateView();
		}		
		
		/// <summary>
		/// All and None set every layer at once; any other item flips its own check and passes its
		/// text, which is the layer's long name from UpdateLayerMenu, to ToggleLayer.
		/// </summary>
		private void HandleLayerMenuClick(object sender, System.EventArgs e)
		{
			string label = ((MenuItem)sender).Text;
			
			if (label == "&None")
			{
				layerInfo.MakeAllLayersVisible(false);
			}
			else if (label == "&All")
			{
				layerInfo.MakeAllLayersVisible(true);
			}
			else
			{
				((MenuItem)sender).Checked = !((MenuItem)sender).Checked;
				log.Debug("Toggling: " + label);
				layerInfo.ToggleLayer(label);
				log.Debug("Layer visibility is now: " + layerInfo.layerVisibility[label]);
			}

			UpdateView();
		}	




		/// <summary>
		/// The dialog can change the current directory, and the relative data and config paths
		/// depend on it, so it is restored before reading. ReadConfig toggles maps and overlays
		/// marked visible rather than setting them, so the result depends on what is already shown.
		/// </summary>
		private void Open()
		{
			statePanel.Text = "Opening...";
			
			string oldDir = Directory.GetCurrentDirectory();
			
			OpenFileDialog fd = new OpenFileDialog(); 
			fd.DefaultExt = "*.fem"; 
			fd.Filter = "Galtetia Exemplar Map Config (*.fem)|*.fem";  
			fd.FilterIndex = 2;
			
			if (fd.ShowDialog() == DialogResult.OK)
			{
				log.Notice("Loading config from " + fd.FileName);
				statePanel.Text = "Loading config from " + fd.FileName;
				
				Directory.SetCurrentDirectory(oldDir);

				ReadConfig(fd.FileName);
				UpdateView();
			}
		}

		/// <summary>
		/// Writes to the last file read or saved; at start that is the file named in Main.
		/// </summary>
		private void Save()
		{
			statePanel.Text = "Saving...";

			WriteConfig(lastFilename);
		}

		private void SaveAs()
		{
			statePanel.Text = "Saving As...";
			
			string oldDir = Directory.GetCurrentDirectory();
			
			fd = new SaveFileDialog(); 
			fd.DefaultExt = "*.fem"; 
			fd.Filter = "Galtetia Exemplar Map Config (*.fem)|*.fem";  
			fd.FilterIndex = 2;
			
			if (fd.ShowDialog() == DialogResult.OK)
			{
				log.Notice("Saving config to [" + fd.FileName +"]");
				// As in Open, the relative data and config paths need the old directory back.
				Directory.SetCurrentDirectory(oldDir);
				WriteConfig(fd.FileName);
				lastFilename = fd.FileName;
			}
		}
		
		/// <summary>
		/// Printing is synchronous; HandlePrintPage supplies the single page.
		/// </summary>
		private void Print()
		{
			statePanel.Text = "Printing...";

			// The default printer is used. Without one, Print throws and only a warning is logged.
			try
			{
				PrintDocument printDocument = new PrintDocument();
				printDocument.PrintPage += new PrintPageEventHandler(HandlePrintPage);
				printDocument.Print();
			}
			catch (Exception e)
			{
				log.Warning("Failed to print:" + e.Message);
			}
		}

		/// <summary>
		/// The map is printed as it stands on screen, from the back buffer that HandlePaint draws,
		/// scaled to fit inside the page margins with its shape kept. It always fits one page.
		/// </summary>
		private void HandlePrintPage(object sender, PrintPageEventArgs e)
		{
			Rectangle margins = e.MarginBounds;
			// Example: margins 650 by 900 and a 640 by 480 buffer give scale min(1.015625, 1.875)
			// = 1.015625, so the map is drawn 650 by 487.
			double scale = Math.Min((double)margins.Width / backBuffer.Width, (double)margins.Height / backBuffer.Height);
			e.Graphics.DrawImage(backBuffer, margins.X, margins.Y, (int)(backBuffer.Width*scale), (int)(backBuffer.Height*scale));
			e.HasMorePages = false;
		}


		/// <summary>
		/// Dispatch is by exact menu text, so these literals must match the labels given in
		/// AddMenus and CreateControls; anything unmatched falls through to the option controls.
		/// </summary>
		protected void HandleGeneralMenuClick(object sender, System.EventArgs e)
		{
			string label = ((MenuItem)sender).Text;
			log.Debug("Got File menu event:" + label);

			if (label == "&Open")
			{
				Open();
			}
			else if (label == "Save &As..")
			{
				SaveAs();
			}
			else if (label == "&Save")
			{
				Save();
			}
			else if (label == "&Print")
			{
				Print();
			}
			else if (label == "E&xit")
			{
				statePanel.Text = "Exiting...";
				// Dispose writes the config, stops GPS and exits the application.
				Dispose();
			}
			else if (label == "Exemplar Map &Help")
			{
				statePanel.Text = "Launching documentation...";

				string appDir = AppDomain.CurrentDomain.BaseDirectory.ToString();
				// The docs folder is found beside the bin folder: a base directory of app + slash
				// + "bin" + slash is cut before its last slash + "bin", giving app + slash +
				// "docs" + slash + "index.html". The base directory must contain slash + "bin" for
				// Substring to succeed.
				string url= "file://" + appDir.Substring(0,appDir.LastIndexOf(slash + "bin"))+ slash + "docs" + slash + "index.html";
				log.Notice(url);

				Process.Start(url);
			}
			else if (label == "&Website")
			{
				statePanel.Text = "Launching website...";
				Process.Start(websiteUrl);
			}
			else if (label == "Discussion &Forum")
			{
				statePanel.Text = "Launching discussion forum...";
				Process.Start(forumUrl);
			}
			else if (label == "&Find..")
			{
				statePanel.Text = "Finding...";
				log.Debug("Finding");
				// The dialog is handed Find and FindNext as its two callbacks and reads its text
				// back through FindText.
				findDialog = new FindDialog(new EventHandler(this.Find), new EventHandler(this.FindNext));
			}
			else
			{
				foreach(string key in controls.Keys)
				{
					if (label == ((Com.Galtetia.Control)controls[key]).MenuItem.Text)
					{
						log.Debug("Toggling "+key);
						statePanel.Text = "Toggling " + key;
						((Com.Galtetia.Control)controls[key]).Boolean = !((Com.Galtetia.Control)controls[key]).Boolean;
						
						
						// Handle special cases, ie GPS
						
						// GPS
						if (label == "&Enable GPS (experimental - see help)")
						{
							// The GPS menu follows the option's new value, which then starts or
							// stops the device and its monitor thread.
							gpsMenu.Enabled = (bool)((Com.Galtetia.Control)controls[key]).Boolean;
							if (gpsMenu.Enabled) EnableGps();
							else DisableGps();
						}
						
						UpdateView();
					}
				}
			}
			

			statePanel.Text = "Ready...";
		}

		/// <summary>
		/// Find restarts at the first match and centres the camera on it; a miss sets the index to
		/// -1.
		/// </summary>
		public void Find(Object sender, EventArgs e)
		{
			findIndex = 0;
			Location l = locationIndex.Location(findDialog.FindText, findIndex);
			if (l!=null && l.IsValid)
			{
				camera.Location = l;
				UpdateView();
			}
			else
			{
				log.Notice("Could not find any camera.Location containing [" + findString + "]");
				findIndex = -1;
			}
		}
		public void FindNext(Object sender, EventArgs e)
		{
			// The index is advanced before the lookup; after a miss it is -1, so the next call
			// starts again at match 0.
			Location l = locationIndex.Location(findDialog.FindText, ++findIndex);
			if (l!=null && l.IsValid)
			{
				camera.Location = l;
				UpdateView();
			}
			else
			{
				log.Notice("Could not find any further camera.Locations containing [" + findString + "]. Starting from beginning.");
				findIndex = -1;	
			}
		}

		
		private void HandleKeyDown(System.Object sender, KeyEventArgs e)
		{
			// PageUp divides by 1.1 and PageDown multiplies: from 50 these give about 45.45 and
			// 55. Both go through the clamping Zoom setter.
			if (e.KeyCode == System.Windows.Forms.Keys.PageUp) Zoom = Zoom*1/zoomRate;
			if (e.KeyCode == System.Windows.Forms.Keys.PageDown) Zoom = Zoom*zoomRate;
		}

		/// <summary>
		/// The config is written before anything is torn down, whether or not disposing is true;
		/// Application.Exit is called on every call, including repeated ones.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (!hasBeenDisposed)
			{
				WriteConfig(lastFilename);
				if (disposing)
				{
					log.Notice("MainApplication: Cleaning Up...");

					if (splash!=null)
					{
						log.Notice("MainApplication: Disposing of Splash...");
						splash.Dispose();
					}

					DisableGps();
				}
			
			
				log.Notice("MainApplication: Calling Base Dispose method...");
				base.Dispose( disposing );
			
				hasBeenDisposed = true;
			}

			log.Notice("MainApplication: Exiting...");
			Application.Exit();
		}

		/// <summary>
		/// Writes the format ReadConfig parses: a "type-name" header line, "{", two-space indented
		/// "key:value;" lines, then "}". The camera block holds zoom, location and every option
		/// control; the GPS device, each map, each overlay and the layer info then append their own
		/// blocks. Only the config folder is created here; the target file may be anywhere.
		/// </summary>
		private void WriteConfig(string filename)
		{	
			log.Notice("Writing Config File");
			
			// Check if directory doesn't exist
			if (!Directory.Exists(configBasedir))
			{
				log.Warning("No config directory exists.  Creating...");
				Directory.CreateDirectory(configBasedir);
			}


			string txt = "";

			txt += "camera-this\r\n";
			txt += "{\r\n";
			txt += "  zoom:"+camera.Zoom+";\r\n";
			// The location is written with a dot whatever the locale, as a comma separates x and y.
			txt += "  location:"+camera.Location.x.ToString(CultureInfo.InvariantCulture)+","+camera.Location.y.ToString(CultureInfo.InvariantCulture)+";\r\n";

			foreach (string key in controls.Keys)
			{
				// Booleans are written as True or False, which bool.Parse in ReadConfig accepts.
				txt += "  "+key+":"+((Com.Galtetia.Control)controls[key]).Boolean+";\r\n";
			}
			txt += "}\r\n";	

			txt += "\r\n";	

			// Write GPS settings
			if (gpsDevice!=null) txt += gpsDevice.GetConfig();

			foreach (Map map in mapList)
			{
				txt += map.GetConfig();
			}

			foreach (Overlay overlay in overlayList)
			{
				txt += overlay.GetConfig();
			}
			
			txt += layerInfo.GetConfig();

			// StreamWriter replaces any existing file of that name.
			StreamWriter sw = new StreamWriter(filename);
			sw.WriteLine(txt);
			sw.Close();

			log.Debug("Finished writing");
		}
		
		/// <summary>
		/// A line-by-line reader: a block header sets the current type and name, and each following
		/// property line applies to that block until the next header. Braces and blank lines match
		/// neither pattern and are skipped. A missing file only logs a warning.
		/// </summary>
		private void ReadConfig(string filename)
		{
			log.Debug("Loading Config");
	
			// A value that throws below still closes the file on its way out.
			if (File.Exists(filename))
			using (StreamReader sr = File.OpenText(filename))
			{
				log.Debug("File opened successfully.  Reading...");
				splash.Status = "File opened successfully.  Reading...";

				// Greedy matching splits a header at its last hyphen: "camera-this" gives type
				// "camera" and name "this".
				Regex blockRegex = new Regex(@"^(.+)-(.+)$");
				// Exactly two leading spaces and a trailing semicolon are required; the key ends
				// at the last colon in the line.
				Regex propertyRegex = new Regex(@"^  (.+):(.+);$");
												
				string input = sr.ReadLine();
				string cType = "";
				string cName = "";
				
				while (input != null)
				{
					log.Debug("Config line:"+input);
					
					// We are only interested in four types of things
					// Map blocks
					// Overlay blocks
					// Layer blocks
					// Camera blocks
					Match blockMatch = blockRegex.Match(input);
					// Properties are tested first because a property line with a negative value,
					// such as "  location:-4,54;", also matches the block pattern.
					Match propertyMatch = propertyRegex.Match(input);
					
					// Properties
					if (propertyMatch.Success)
					{
						string a = ""+propertyMatch.Groups[1];
						string b = ""+propertyMatch.Groups[2];
						
						// Maps
						if (cType == "map")
						{
							log.Debug("Setting Map:"+cName+"'s " + a + " to " + b);
							
							// Only visible:true acts, by toggling the map; other values and keys
							// are logged and ignored.
							if (a.ToLower() == "visible" && b.ToLower() == "true")
							{
								splash.Status = "Loading map: " + cName;
								log.Notice("Loading map: " + cName);
								ToggleMap(cName);
							}
						}
						


						// Map and overlay types are compared exactly, while the layer and camera
						// branches below, which chain from this test, ignore case.
						if(cType == "overlay")
						{
							log.Debug("Setting Overlay:" + cName + "'s " + a + " to " + b);
							
							if (a.ToLower() =="visible" && b.ToLower() == "true")
							{
								splash.Status = "Loading overlay: " + cName;
								log.Notice("Loading overlay: " + cName);
								ToggleOverlay(cName);
							}
						}
 
						// Layers
						else if (cType.ToLower() == "layer")
						{
							log.Debug("Setting Layer:" + cName + "'s " + a + " to "+ b);
							
							if (a.ToLower()=="longname")
							{
								log.Debug("Setting " + cName + "'s Long Name to " + b);
								// Stores the layer's display name, then rebuilds the layer menu so
								// its items show it.
								layerInfo.layerHash[cName] = (string)b;
								
								UpdateLayerMenu();
							}
							else if (a.ToLower()=="visible")
							{
								log.Debug("Setting " + cName + "'s Visibility to " + b);
								layerInfo.LayerIsVisible(cName);
								if (b.ToLower()=="true") layerInfo.layerVisibility[cName] = (bool)true;
								else layerInfo.layerVisibility[cName] = (bool)false;
							}
							else if (a.ToLower()=="color")
							{
								log.Debug("Setting " + cName + "'s Color to " + b);
								// Not implemented yet
							}
							else if (a.ToLower()=="penwidth")
							{
								log.Debug("Setting " + cName + "'s Penwidth to " + b);
								try
								{
									// A pen width that is not an integer makes int.Parse throw,
									// and the empty catch leaves the earlier width in place.
									if (!layerInfo.penWidthHash.ContainsKey(cName)) layerInfo.penWidthHash.Add(cName,int.Parse(b));
									else layerInfo.penWidthHash[cName] = int.Parse(b);
								}
								catch
								{}
							}
						}
						
						//Cameras
						else if (cType.ToLower() == "camera")
						{
							log.Debug("Setting Camera:" + cName + "'s " + a + " to "+ b);
							
							if (a.ToLower()=="zoom")
							{
								log.Debug("setting Zoom to " + double.Parse(b));
								// Set through the Zoom property, so values outside its range are
								// clamped; a value double.Parse cannot read throws out of
								// ReadConfig.
								Zoom = double.Parse(b);
							}
							else if (a.ToLower()=="location")
							{
								try
								{
									// Location is written as "x,y", with a dot in each number. The
									// value is split at the first comma, and both parts are rounded
									// to 10 decimal places.
									double x = double.Parse(b.Substring(0, b.IndexOf(",")), CultureInfo.InvariantCulture);
									double y = double.Parse(b.Substring(b.IndexOf(",")+1), CultureInfo.InvariantCulture);
									// Example: "-4,54" gives x -4 and y 54; a value with no comma
									// makes Substring throw and the camera keeps its location.
									camera.Location = new Location(Math.Round(x, 10),Math.Round(y, 10));
									UpdateView();
								}
								catch
								{
									log.Warning("Config File malformed camera camera.Location [" + b + "].  Using default.");
								}
							}
							else if (controls.Contains(a) )
							{
								((Com.Galtetia.Control)controls[a]).Boolean = bool.Parse(b);
							}
							else
							{
								// Any other camera key that is not an option control name is
								// logged and skipped.
								log.Warning("Unrecognised config line:" + input);
							}
						}
						
					}
					else if (blockMatch.Success)
					{
						// The type and name stay in effect for every property line until the next
						// header.
						cType = ""+blockMatch.Groups[1];
						cName = ""+blockMatch.Groups[2];
						log.Debug("Block " + cType + "=" + cName);
					}

					input = sr.ReadLine();
				}

				sr.Close();
				
				log.Debug("Finished reading");
			}
			else
			{
				log.Warning("Config file does not exist.  One will be written when the program exits.");
			}
			
			// Set even when the file was missing, so Save or dispose later creates it at this
			// path.
			lastFilename = filename;
		}
		
		
		/// <summary>
		/// Sets the icon, title and client size, hooks paint, resize, mouse, key and closing
		/// events, and adds a status bar and a four-button toolbar; the button order is what
		/// HandleToolBarClick's indices rely on.
		/// </summary>
		private void InitializeComponent()
		{
			log.Debug("Component Initialising");


			icon = new Icon(".."+slash + "images"+slash + "galtetia.ico");
			this.Icon = icon;
			
			this.Closing += new System.ComponentModel.CancelEventHandler(this.OnClosing);

			//SIZE = width by height
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(width, height);
			this.Name = "Exemplar Map Main Form";
			this.Text = "Exemplar Map";
			Paint += new System.Windows.Forms.PaintEventHandler(HandlePaint);
			this.Resize += new System.EventHandler(HandleResize);
			
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(HandleMouseDown);
			this.MouseWheel += new System.Windows.Forms.MouseEventHandler(HandleMouseWheel);
			
			KeyDown += new KeyEventHandler(HandleKeyDown);

			// Create the StatusBar
			statusBar = new StatusBar();
			statePanel = new StatusBarPanel();


			statePanel.BorderStyle = StatusBarPanelBorderStyle.Sunken;
			statePanel.Text = "Ready...";
			statePanel.AutoSize = StatusBarPanelAutoSize.Spring;


			statusBar.ShowPanels = true;
			statusBar.Panels.Add(statePanel);

			// Add the statusbar to MapApplication's Controls 
			Controls.Add(statusBar);
			
			
			
			// Create a new toolbar
			toolBar = new ToolBar();
			
			
			ToolBarButton openButton = new ToolBarButton();
			openButton.Text="Open";
			openButton.ToolTipText="Open";
			toolBar.Buttons.Add(openButton);
			openButton.ImageIndex=0;
			
			ToolBarButton saveButton = new ToolBarButton();
			saveButton.Text="Save";
			saveButton.ToolTipText="Save";
			toolBar.Buttons.Add(saveButton);
			saveButton.ImageIndex=1;
			
			ToolBarButton saveAsButton = new ToolBarButton();
			saveAsButton.Text="Save As...";
			saveAsButton.ToolTipText="Save As...";
			toolBar.Buttons.Add(saveAsButton);
			saveAsButton.ImageIndex=2;
			
			ToolBarButton printButton = new ToolBarButton();
			printButton.Text="Print";
			printButton.ToolTipText="Print";
			toolBar.Buttons.Add(printButton);
			printButton.ImageIndex=3;
			
			toolBar.ButtonClick +=new ToolBarButtonClickEventHandler(HandleToolBarClick);

			Controls.Add(toolBar);

			log.Debug("Component Initialised");
		}
		
		/// <summary>
		/// Closing disposes the form, which writes the config before the window goes.
		/// </summary>
		private void OnClosing(Object sender, System.ComponentModel.CancelEventArgs e)
		{
			Dispose(true);
		}

		/// <summary>
		/// Every map with this Name flips visibility, and the layer menu is rebuilt each time so it
		/// lists only layers of visible maps.
		/// </summary>
		private void ToggleMap(string name)
		{
			log.Debug("Toggling Map: " + name);
			
			foreach (Map map in mapList)
			{
				log.Debug("Considering " + map.Name);
				if (map.Name == name)
				{
					statePanel.Text = "Toggling Vector Map ["+name+"] (and loading if necessary)...";
					map.Visible = !map.Visible;
					log.Debug("Map " + name + " visibility is now: " + map.Visible);
					
					UpdateLayerMenu();
				}
			}
		}
		
		private void ToggleOverlay(string name)
		{	
			foreach (Overlay overlay in overlayList)
			{
				log.Debug("Considering " + overlay.Name + " against [" + name +"]");
				if (overlay.Name == name)
				{
					overlay.Visible = !overlay.Visible;
					log.Debug("Overlay " + overlay.Name + " visibility is now: " + overlay.Visible);
				}
			}
		}


		/// <summary>
		/// Collects each distinct layer name across the visible maps, in map then layer order, and
		/// adds a menu item per name whose text is the long name from layerHash and whose check
		/// reflects the layer's visibility.
		/// </summary>
		private void UpdateLayerMenu()
		{
			layerInfo.ClearAvailableLayers();
			
			foreach (Map map in mapList)
			{
				if (map.Visible)
				{
					log.Debug("Map is now visible, adjusting the layers menu");
					
					foreach (Layer layer in map.LayerList)
					{
						log.Debug("Adding Layer Menu: " + layer.Name + " to layerInfo");
						if (!layerInfo.availableLayers.Contains(layer.Name))
							layerInfo.availableLayers.Add(layer.Name);
					}
				}
			}
	
			foreach (string key in layerInfo.availableLayers)
			{
				MenuItem mi = new MenuItem((string)layerInfo.layerHash[key]);

				mi.Checked = layerInfo.LayerIsVisible(key);
				layersMenu.MenuItems.Add(mi);
				layerInfo.menuItems.Add(mi);
				mi.Click += new EventHandler(HandleLayerMenuClick);
			}	
		}
	
		
		private void HandleMouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			// Any delta above 1 doubles the zoom and anything else, zero included, halves it. The
			// setter's UpdateView only queues a paint, and FastRender clears fullRender before
			// that paint runs, so the paint takes the fast scaled path.
			if (e.Delta>1) Zoom = Zoom*2;
			else Zoom = Zoom/2;

			FastRender();
		}
		
		/// <summary>
		/// Each call starts a new 500 ms timer and disposes the previous one, so only the last of
		/// several wheel ticks schedules a FullRender. Its ticks run on the window's thread.
		/// </summary>
		private void FastRender()
		{
			fullRender = false;
			if (fullRenderTimer!=null) fullRenderTimer.Dispose();
			fullRenderTimer = new System.Timers.Timer();
			fullRenderTimer.SynchronizingObject = this;
			fullRenderTimer.Elapsed += new System.Timers.ElapsedEventHandler(FullRender);
			fullRenderTimer.Interval = 500;
			fullRenderTimer.Enabled = true;
		}

		/// <summary>
		/// The timer hands this to the window's thread once the window exists. A tick that was on
		/// its way when its timer was replaced or disposed does nothing. If a paint is in progress
		/// it does nothing either, so the timer stays enabled and tries again on the next 500 ms
		/// tick.
		/// </summary>
		private void FullRender(Object source, System.Timers.ElapsedEventArgs e)
		{
			if (!painting && source==fullRenderTimer)
			{
				fullRender = true;
				// Disposed and cleared here so FastRender has nothing left to dispose and a later
				// stray tick fails the source check.
				fullRenderTimer.Dispose();
				fullRenderTimer = null;

				UpdateView();
			}
		}

		/// <summary>
		/// Left empty so the window is not cleared before each paint; HandlePaint covers the client
		/// area with the back buffer, which avoids flicker.
		/// </summary>
		protected override void OnPaintBackground(PaintEventArgs pevent)
		{}
		/// <summary>
		/// When the view changed, rebuilds the back buffer in layers: background images, then
		/// vector maps and grid or the scaled cached render, then overlays, crosshairs and the data
		/// box. Otherwise the existing buffer is only copied again. In autocentre mode the camera
		/// moves to the last GPS fix on every paint.
		/// </summary>
		private void HandlePaint(System.Object sender, System.Windows.Forms.PaintEventArgs e)
		{
			painting = true;

			// Check if our GPS device is in autocenter mode
			if (gpsDevice!=null && gpsDevice.Autocenter)
			{
				camera.Location = new Location(gpsDevice.LastLocation);
				log.Debug("Drawing autocentered   :" + camera.Location.x + "," + camera.Location.y);
			}

			Graphics g;
			
			/// BACKGROUND MAPS ///

			if (ClientSize.Width==lastWidth && ClientSize.Height==lastHeight)
			{
				lastHeight = ClientSize.Height;
				lastWidth = ClientSize.Width;
			}

			
			// Check if view has changed
			if (changedView)
			{
				backBuffer.Dispose();
				// Recreated at the current client size each time the view changes, so it follows
				// resizes.
				backBuffer = new Bitmap(ClientSize.Width,ClientSize.Height);
				g = Graphics.FromImage(backBuffer);
				g.Clear(BackColor);

				if ((bool)((Com.Galtetia.Control)controls["smoothingmode"]).Boolean) g.SmoothingMode = SmoothingMode.AntiAlias;
				else g.SmoothingMode = SmoothingMode.None;
				
				foreach (BgImage image in imageList)
				{
					statePanel.Text = "Drawing image:" + image.Name;
					image.Paint(this, g, width, height, camera.Location.x, camera.Location.y, camera.Zoom);
				}
			

			
				// Draw all the Vector Maps
				if (fullRender)
				{
					foreach (Map map in mapList)
					{
						statePanel.Text = "Drawing map: " + map.Name + "...";
						map.Paint(this, g, width, height, camera.Location.x, camera.Location.y, camera.Zoom, (bool)((Com.Galtetia.Control)controls["fullDetail"]).Boolean);
					}

					// Draw grid
					if ((bool)((Com.Galtetia.Control)controls["grid"]).Boolean)
					{
						statePanel.Text = "Drawing Grid";
						Pen gridPen = new Pen(Color.FromArgb(64,255,255,255));
						gridPen.Width = 1;
						
						// Draw vertical lines
						int i, pi;
						// Example with x -4, zoom 50 and width 640: the start is (int)(-4 - 6.4) =
						// -10, drawn at 320 + (-10 + 4) * 50 = 20. The loop test uses the position
						// of the line just drawn, so lines continue until one lands at or past the
						// right edge or 180 is passed.
						for (i=Math.Max((int)((int)camera.Location.x-width/2/camera.Zoom),-180),pi=0;pi<width && i<=180;i++)
						{
							pi = ((int)(width/2) + (int)((i-camera.Location.x)*camera.Zoom));
							g.DrawLine(gridPen, pi,0, pi, height);
						}

						// Draw horizontal lines
						int j,pj;
						for (j=Math.Max((int)((int)camera.Location.y-height/2/camera.Zoom),-90),pj=0;pj<height && j<=90;j++)
						{
							pj = ((int)(height/2) + (int)((j-camera.Location.y)*camera.Zoom));
							// Drawn at height minus the position because screen y grows downward
							// while latitude grows upward.
							g.DrawLine(gridPen, 0,height-pj, width, height-pj);
						}
						gridPen.Dispose();
					}
				
					// Save to image for faster rendering next time
					if (lastFullRenderBitmap!=null) lastFullRenderBitmap.Dispose();
					lastFullRenderBitmap = new Bitmap(ClientSize.Width,ClientSize.Height);
					Graphics h = Graphics.FromImage(lastFullRenderBitmap);
					h.DrawImageUnscaled(backBuffer, 0, 0);
					h.Dispose();
					// Records the zoom the cache was drawn at, which the fast path divides by.
					lastFullRenderCamera = new Camera(camera.Location, camera.Zoom);
				}
				else
				{
					// Calculate the approximate bounds based on the current scale factor
					int x = (int)((1 - camera.Zoom / lastFullRenderCamera.Zoom) * width / 2);
					int y = (int)((1 - camera.Zoom / lastFullRenderCamera.Zoom) * height / 2);

					int w =  (int)(camera.Zoom / lastFullRenderCamera.Zoom * width);
					int h =  (int)(camera.Zoom / lastFullRenderCamera.Zoom * (height - toolBar.Height));
					
					g.DrawImage(lastFullRenderBitmap, new Rectangle(x,y,w,h));
				}

				// Draw all the Overlays
				int overlayHeight = (int)(toolBar.Height*1.5 + 5);
				foreach (Overlay overlay in overlayList)
				{
					statePanel.Text = "Drawing overlay:" + overlay.Name;
					overlayHeight = overlay.Paint(this, g, width, height, camera.Location.x, camera.Location.y, camera.Zoom, overlayHeight);
					overlayHeight += 5;
				}

				// Draw crosshairs
				if ((bool)((Com.Galtetia.Control)controls["crosshairs"]).Boolean)
				{
					statePanel.Text = "Drawing Crosshairs";
					Pen crosshairPen = new Pen(Color.White);
					crosshairPen.Width = 1;
					int t = 5; 
					// Arms of 5 pixels each way from the centre of the stored width and height.
					g.DrawLine(crosshairPen, width/2-t, (int)(height/2), width/2+t, (int)(height/2));
					g.DrawLine(crosshairPen, width/2, (int)(height/2)-t, width/2, (int)(height/2)+t);
					crosshairPen.Dispose();
				}
				
				
				// Draw Data Box
				if ((bool)((Com.Galtetia.Control)controls["dataBox"]).Boolean)
				{
					statePanel.Text = "Drawing Data Box";
					SolidBrush whiteBrush = new SolidBrush(Color.FromArgb(200,128,128,128));
					// A translucent 140 by 100 box near the top right, below the toolbar, with the
					// text inset 5 pixels inside it.
					g.FillRectangle(whiteBrush, width-155, (int)(5+toolBar.Height*1.5), 140, 100);
					
					whiteBrush.Dispose();
					whiteBrush = new SolidBrush(Color.White);
					int s = 10;
					Font f = new Font("Verdana",s);
					Location l = new Location(camera.Location);
					// Only the displayed longitude and latitude are rounded to 6 places; the
					// camera is left unchanged.
					l.x = Math.Round(camera.Location.x,6);
					l.y = Math.Round(camera.Location.y,6);
					g.DrawString("Lon:" + l.x + "\r\n" + 
						"Lat:" + l.y + "\r\n" + 
						"Zoom:" + camera.Zoom, 
						f, 
						whiteBrush, 
						new RectangleF(width-150, (int)(10+toolBar.Height*1.5), 140, 100) );
					whiteBrush.Dispose();
					f.Dispose();
				}				

				g.Dispose();
			}

			// Drawn shifted up by half the toolbar height; HandleMouseDown adds the same half
			// height back when it converts a click to map units.
			e.Graphics.DrawImageUnscaled(backBuffer, 0, (int)(-toolBar.Height/2));

			// The GPS marker is painted straight onto the screen Graphics after the back buffer,
			// so it is not held in the cached image. It is shifted up by half the toolbar height,
			// as the back buffer is.
			if ((bool)((Com.Galtetia.Control)controls["gps"]).Boolean)
			{
				// Draw GPS Crosshairs
				Color c;
				// Red while the device reports its fix as stale, light green otherwise.
				if (gpsDevice!=null && gpsDevice.IsStale()) c = Color.Red;
				else c = Color.LightGreen;

				e.Graphics.TranslateTransform(0, (int)(-toolBar.Height/2));
				if (gpsDevice!=null)gpsDevice.LastLocation.Paint(this, e.Graphics, width, height, camera.Location.x, camera.Location.y, camera.Zoom, true, c, 5);
			}

			// Cleared at the end so a later paint with no view change only copies the existing
			// buffer.
			painting = false;
			statePanel.Text = "Ready...";
			changedView = false;
		}
		
		/// <summary>
		/// A left click recentres the map on the clicked point unless GPS autocentre is on.
		/// Example: width 640, zoom 50, click at X 420 moves x by (420 - 320) / 50 = 2 units; y is
		/// subtracted because screen y grows downward.
		/// </summary>
		private void HandleMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			switch(e.Button)
			{
				case MouseButtons.Left:
					// Don't move map around if our gps device is set to autocenter
					if (!(gpsDevice!=null && gpsDevice.Autocenter))
					{
						camera.Location.x += (e.X-width/2) / camera.Zoom;
						camera.Location.y -= (e.Y+toolBar.Height/2-height/2) / camera.Zoom;
					}
					UpdateView();
					break;
			}
		}

		/// <summary>
		/// The sender is the form itself; its new client size drives all later drawing and click
		/// maths.
		/// </summary>
		private void HandleResize(Object sender, EventArgs e)
		{
			System.Windows.Forms.Control c = (System.Windows.Forms.Control)sender;
			height = c.ClientSize.Height;
			width = c.ClientSize.Width;
			
			UpdateView();
		}

		/// <summary>
		/// Every redraw request ends here; Invalidate only queues a paint, so several requests
		/// before the next paint give a single redraw.
		/// </summary>
		private void UpdateView()
		{
			// Redraw map
			changedView=true;
			Invalidate();
		}
	}
}
