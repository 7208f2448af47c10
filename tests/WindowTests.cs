/*
 * Drives MapApplication through a subclass that calls its protected key, wheel, mouse and paint
 * handlers directly, then checks the settings file written by WriteFem and read back through
 * Setting. A test writes a .fem, builds a window on it, acts on it, and then saves or disposes so
 * that the settings are written back. Parallel runs are disabled because the tests change the
 * process's current directory and culture.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Com.Galtetia;
using Exemplar;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class WindowTests
{
	// The window reads ../images and ../data from the folder of its .exe, which builds into bin/.
	public static string StartInBin()
	{
		// four folders up from the test build output
		string bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../bin"));
		Directory.SetCurrentDirectory(bin);
		return bin;
	}

	public static string WriteFem(string text)
	{
		string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".fem");
		File.WriteAllText(file, text);
		return file;
	}

	static string Setting(string file, string key)
	{
		// the pattern needs CRLF line ends and a two-space indent; a missing key gives an empty
		// string, not an exception
		return Regex.Match(File.ReadAllText(file), "\r\n  " + key + ":(.+);\r\n").Groups[1].Value;
	}

	class Window : MapApplication
	{
		public Window(string file) : base(file) { }
		/// <summary>
		/// these handlers are protected, so the wrapper calls them without any real input
		/// </summary>
		public void Key(Keys key) { OnKeyDown(new KeyEventArgs(key)); }
		public void Wheel(int delta) { OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 0, 0, delta)); }
		public void Press(int x, int y) { OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)); }
		public void ClickMenu(params string[] path)
		{
			Menu menu = Menu;
			// First throws when a caption is missing, so each text must match exactly, ampersand
			// included
			foreach (string text in path) menu = menu.MenuItems.Cast<MenuItem>().First(m => m.Text == text);
			((MenuItem)menu).PerformClick();
		}
		// paints the window above its status bar onto a bitmap that already holds the fill colour
		public Bitmap PaintOver(Color fill)
		{
			// the status bar's height is taken off, so the bitmap covers only the area the map
			// paints
			Bitmap bitmap = new Bitmap(ClientSize.Width, ClientSize.Height - Controls.OfType<StatusBar>().Single().Height);
			using (Graphics g = Graphics.FromImage(bitmap))
			{
				g.Clear(fill);
				OnPaint(new PaintEventArgs(g, new Rectangle(Point.Empty, bitmap.Size)));
			}
			return bitmap;
		}
	}

	[Fact]
	public void SettingsFileIsAppliedAndWrittenBackOnDispose()
	{
		StartInBin();
		string fem = WriteFem("camera-this\r\n{\r\n  zoom:204800;\r\n  location:2.5,48.5;\r\n  grid:True;\r\n  crosshairs:False;\r\n}\r\n");

		// the location keeps its dots under a locale whose decimal separator is a comma
		DataTests.InGerman(() => new MapApplication(fem).Dispose());

		// the test expects the saved zoom to be half the one loaded, 204800 giving 102400
		Assert.Equal("102400", Setting(fem, "zoom"));
		Assert.Equal("2.5,48.5", Setting(fem, "location"));
		Assert.Equal("True", Setting(fem, "grid"));
		Assert.Equal("False", Setting(fem, "crosshairs"));
		// smoothingmode is written though the input had no such line
		Assert.Equal("True", Setting(fem, "smoothingmode"));
	}

	[Fact]
	public void MenuKeysWheelAndClickChangeWhatIsSaved()
	{
		StartInBin();
		string fem = WriteFem("camera-this\r\n{\r\n  zoom:100;\r\n  location:10,20;\r\n}\r\n");
		Window window = new Window(fem);
		// Save rewrites the file, so each call reads the zoom at that moment
		Func<double> zoom = () => { window.ClickMenu("&File", "&Save"); return double.Parse(Setting(fem, "zoom")); };

		window.ClickMenu("&Options", "Show &Grid");
		// PageDown takes 100 to 110, and PageUp brings it back to 100
		window.Key(Keys.PageDown);
		Assert.Equal(110, zoom(), 6);
		window.Key(Keys.PageUp);
		Assert.Equal(100, zoom(), 6);
		// a wheel step of 120 doubles the zoom, and -120 halves it
		window.Wheel(120);
		Assert.Equal(200, zoom(), 6);
		window.Wheel(-120);
		Assert.Equal(100, zoom(), 6);
		// a click 100 pixels right of the centre of the drawing area moves it one degree east at zoom 100
		window.Press(window.ClientSize.Width / 2 + 100, 10);
		window.Dispose();

		Assert.Equal("True", Setting(fem, "grid"));
		// the location was 10,20, so one degree east starts it with 11
		Assert.StartsWith("11,", Setting(fem, "location"));
	}

	[Fact]
	public void GpsMenuAndMarkerFollowTheDeviceInUse()
	{
		StartInBin();
		Window window = new Window(WriteFem("camera-this\r\n{\r\n  location:0,0;\r\n}\r\n"));
		try
		{
			// an odd number of clicks leaves GPS on, and the count below shows its configure item
			// is added only once
			for (int i = 0; i < 3; i++) window.ClickMenu("&Options", "&Enable GPS (experimental - see help)");
			Menu gps = window.Menu.MenuItems.Cast<MenuItem>().First(m => m.Text == "&GPS");
			Assert.Equal(1, gps.MenuItems.Cast<MenuItem>().Count(m => m.Text == "&Configure GPS Device"));

			// with no fix yet the red marker stands at 0,0, where the map is centred: on the crosshair
			int toolBar = window.Controls.OfType<ToolBar>().Single().Height;
			Bitmap shown = window.PaintOver(Color.Magenta);
			// the point checked is half the client height less half the toolbar's height, where
			// the crosshair is expected
			Assert.Equal(Color.Red.ToArgb(), shown.GetPixel(window.ClientSize.Width / 2, window.ClientSize.Height / 2 - toolBar / 2).ToArgb());
		}
		finally { window.Dispose(); }
	}

	class SplashScreen : Splash
	{
		/// <summary>
		/// the picture is missing, so only the status drawing is left to paint
		/// </summary>
		public SplashScreen(string picture) : base("Test", picture, 300, 200) { }
		public void PaintOn(Graphics g) { OnPaint(new PaintEventArgs(g, new Rectangle(0, 0, 300, 200))); }
	}

	[Fact]
	public void SplashWithoutItsPictureStillShowsTheStatus()
	{
		StartInBin();
		Bitmap bitmap = new Bitmap(300, 200);
		using (SplashScreen splash = new SplashScreen("../images/missing.png"))
		using (Graphics g = Graphics.FromImage(bitmap))
			splash.PaintOn(g);
		// the grey band behind the status line
		Assert.Equal(0xC0, bitmap.GetPixel(15, 175).A);
	}

	[Fact]
	public void HiddenBackgroundPictureLeavesNothingOnScreen()
	{
		StartInBin();
		// the picture's top-left pixel serves as a colour to look for on screen
		Color picture = new Bitmap("../data/image/uk.jpg").GetPixel(0, 0);
		Window window = new Window(WriteFem(""));
		try
		{
			// the picture is shown without any menu click
			Assert.True(DataTests.Count(window.PaintOver(Color.Magenta), picture) > 0);

			window.ClickMenu("&Maps", "&Background Maps", "British Isles");
			Bitmap shown = window.PaintOver(Color.Magenta);

			// no magenta left shows the whole area was painted over, and no picture colour shows
			// the hidden picture drew nothing
			Assert.Equal(0, DataTests.Count(shown, Color.Magenta));
			Assert.Equal(0, DataTests.Count(shown, picture));
		}
		finally { window.Dispose(); }
	}
}
