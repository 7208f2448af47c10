/*
 * Tests that the map data classes draw and index what they load: a vector map whose layers are
 * shown and hidden through LayerInfo, a CSV overlay coloured by category whose ids go into a
 * LocationIndex, a background picture placed by the corners in its .txt, and substring lookup in
 * LocationIndex. Count tallies the pixels of one colour, so a painted bitmap can be compared
 * before and after a change. InGerman wraps loading steps so that number parsing runs under a
 * comma decimal separator. The relative ../data paths need the working directory set by
 * WindowTests.StartInBin.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Com.Galtetia;
using Xunit;

public class DataTests
{
	/// <summary>
	/// compares ARGB integers, because Color equality also weighs whether a colour is named, so
	/// Color.Blue would not equal the same pixel read back; every pixel is read, 40000 GetPixel
	/// calls for 200 by 200
	/// </summary>
	public static int Count(Bitmap bitmap, Color color)
	{
		int n = 0;
		for (int x = 0; x < bitmap.Width; x++)
			for (int y = 0; y < bitmap.Height; y++)
				if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb()) n++;
		return n;
	}

	// runs a step under a locale whose decimal separator is a comma, for its threads too
	internal static void InGerman(Action step)
	{
		CultureInfo culture = CultureInfo.CurrentCulture, threads = CultureInfo.DefaultThreadCurrentCulture;
		// sets the default for new threads as well, so worker threads started by the step parse
		// with commas too; the finally restores both even when the step throws, so later tests
		// keep their locale
		CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
		try { step(); }
		finally { CultureInfo.CurrentCulture = culture; CultureInfo.DefaultThreadCurrentCulture = threads; }
	}

	[Fact]
	public void VectorMapDrawsItsLayersUntilTheyAreHidden()
	{
		WindowTests.StartInBin();
		LayerInfo info = new LayerInfo();
		LocationIndex index = new LocationIndex();
		// resolves against the bin folder that StartInBin made current
		Map map = new Map("../data/vector/", "uk", info, index);
		InGerman(() => map.Visible = true);
		// as the window's UpdateLayerMenu offers the layers of the visible maps
		foreach (Layer layer in map.LayerList) info.availableLayers.Add(layer.Name);
		// colorHash holds objects, hence the cast; the keys are layer file names, not display
		// names
		Color coast = (Color)info.colorHash["ponet.e00"];
		Color towns = (Color)info.colorHash["pppoint.e00"];
		Func<double, double, Bitmap> paintAt = (x, y) =>
		{
			Bitmap bitmap = new Bitmap(200, 200);
			// only the centre changes between calls, so any difference between bitmaps comes from
			// the centre or the layer settings
			using (Graphics g = Graphics.FromImage(bitmap)) map.Paint(this, g, 200, 200, x, y, 20, true);
			return bitmap;
		};
		// every other picture is centred at -3, 54.5
		Func<Bitmap> paint = () => paintAt(-3, 54.5);
		// the row that ends the label points is no town at 0,0
		Assert.Equal(0, Count(paintAt(0, 0), towns));

		Bitmap all = paint();
		Assert.True(Count(all, coast) > 0);
		Assert.True(Count(all, towns) > 0);

		// toggled by display name, which hides the coast while the towns stay
		info.ToggleLayer("Political Ocean (network)");
		Bitmap noCoast = paint();
		Assert.Equal(0, Count(noCoast, coast));
		Assert.True(Count(noCoast, towns) > 0);

		// hides every layer at once, so neither colour is left
		info.MakeAllLayersVisible(false);
		Bitmap none = paint();
		Assert.Equal(0, Count(none, coast) + Count(none, towns));

		info.MakeAllLayersVisible(true);
		Assert.True(Count(paint(), coast) > 0);
		// the place names of the annotations are indexed for Find
		Assert.Equal(-3.09, index.Location("edinburgh", 0).x, 6);
	}

	[Fact]
	public void OverlayColoursEachCategoryAndIndexesItsIds()
	{
		// a fresh name per run, so runs never share a file
		string csv = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
		// Gamma's latitude is x, which cannot be parsed
		File.WriteAllText(csv, "Site-Id,Site-Lat,Site-Lon,Kind-Cat,Size-Val\nAlpha,10,20,Red,3\nBeta,11,21,Blue,3\nGamma,x,22,Red,3\n");
		LocationIndex index = new LocationIndex();
		Overlay overlay = new Overlay(csv, index);
		StringWriter log = new StringWriter();
		TextWriter stdout = Console.Out;
		// Console output is captured for the bad-latitude message and restored in the finally,
		// even if loading throws
		Console.SetOut(log);
		try { overlay.Visible = true; } finally { Console.SetOut(stdout); }

		Bitmap bitmap = new Bitmap(200, 200);
		using (Graphics g = Graphics.FromImage(bitmap)) overlay.Paint(this, g, 200, 200, 20, 10, 10, 150);

		Assert.Equal(Color.White.ToArgb(), bitmap.GetPixel(100, 100).ToArgb());
		Assert.Equal(Color.Blue.ToArgb(), bitmap.GetPixel(110, 90).ToArgb());
		Assert.Equal(21, index.Location("Beta", 0).x);
		Assert.Equal(11, index.Location("Beta", 0).y);
		// the bad row is still indexed, and the test expects -9999 as its latitude
		Assert.Equal(-9999, index.Location("Gamma", 0).y);
		Assert.Contains("Bad overlay latitude on line :4", log.ToString());

		// empty fields at the start of a row and in a run keep the later columns in place
		File.WriteAllText(csv, "Note,Site-Id,Remark,Other,Site-Lat,Site-Lon\n,Delta,,,12.5,22.25\n");
		// the same index is reused, so Delta joins the ids already added
		InGerman(() => new Overlay(csv, index).Visible = true);
		Assert.Equal(22.25, index.Location("Delta", 0).x);
		Assert.Equal(12.5, index.Location("Delta", 0).y);
	}

	[Fact]
	public void BackgroundPictureTakesItsNameAndCornersFromItsTxt()
	{
		WindowTests.StartInBin();
		BgImage image = new BgImage("../data/image/uk.jpg");
		Bitmap bitmap = new Bitmap(200, 200);
		using (Graphics g = Graphics.FromImage(bitmap)) image.Paint(this, g, 200, 200, -4.5, 55, 10);

		Assert.Equal("British Isles", image.Name);
		// lon -11..2 and lat 61..49 fall on x 35..165 and y 40..160
		Assert.Equal(0, bitmap.GetPixel(32, 37).A);
		Assert.Equal(255, bitmap.GetPixel(38, 43).A);
		Assert.Equal(255, bitmap.GetPixel(162, 157).A);
		Assert.Equal(0, bitmap.GetPixel(168, 163).A);

		// corners with decimals, under a comma locale; a picture that does not load draws nothing
		string picture = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".jpg");
		// a copy, so the .txt written beside it is the one read
		File.Copy("../data/image/uk.jpg", picture);
		File.WriteAllText(Path.ChangeExtension(picture, "txt"), "lat1=55.5\nlon1=-5.5\nlat2=54.5\nlon2=-3.5\n");
		InGerman(() => image = new BgImage(picture));
		bitmap = new Bitmap(200, 200);
		using (Graphics g = Graphics.FromImage(bitmap))
		{
			image.Paint(this, g, 200, 200, -4.5, 55, 10);
			// drawn onto the same bitmap, so the transparent pixels below also show that the
			// missing picture added nothing
			new BgImage(picture + ".missing.jpg").Paint(this, g, 200, 200, -4.5, 55, 10);
		}
		// lon -5.5..-3.5 and lat 55.5..54.5 fall on x 90..110 and y 95..105
		Assert.Equal(0, bitmap.GetPixel(87, 100).A);
		Assert.Equal(255, bitmap.GetPixel(92, 97).A);
		Assert.Equal(255, bitmap.GetPixel(108, 103).A);
		Assert.Equal(0, bitmap.GetPixel(113, 100).A);
	}

	[Fact]
	public void FindMatchesSubstringsInAnyCaseOneAfterAnother()
	{
		LocationIndex index = new LocationIndex();
		index.Add("Paris", new Location(2.35, 48.86));
		index.Add("Paris", new Location(-95.55, 33.66));
		index.Add("London", new Location(-0.13, 51.51));

		// a second Paris is stored under the key with a plus appended
		Assert.True(index.ContainsKey("Paris+"));
		double[] found = { index.Location("ARI", 0).x, index.Location("ARI", 1).x };
		// sorted, since the test does not fix which match comes first
		Assert.Equal(new[] { -95.55, 2.35 }, found.OrderBy(x => x));
		// past the last match the result is null
		Assert.Null(index.Location("ARI", 2));
	}
}
