/*
 * Loads a comma-separated point file as an overlay that can be switched on and off, and draws its
 * points along with a colour key. The constructor only derives the name and menu item. The file is
 * first read when Visible is set to true, and loaded stays false if that read throws. Load takes
 * column roles from the header row, builds one Location for each later row, colours it by the
 * combination of its category columns, and adds its id to the shared LocationIndex. Paint draws
 * nothing while hidden and otherwise returns the y position below its key, so callers can stack
 * keys.
 */
namespace Com.Galtetia
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.Globalization;
	using System.IO;
	using System.Text.RegularExpressions;
	using System.Windows.Forms;
	
	class Overlay
	{
		String name = "";
		String filename = "";

		ArrayList locationList;
		private static string slash = "" + Path.DirectorySeparatorChar;
		Log log;
		
		/// <summary>
		/// Colours are handed out in this order to each new category key, wrapping around after
		/// eight.
		/// </summary>
		Color[] colors =
		{
			Color.White, Color.Blue, Color.Pink, Color.GreenYellow, Color.Orange, Color.Black, Color.Beige, Color.Yellow
		};
		
		int fontSize = 10;
		System.Drawing.Font font;

		Hashtable catFieldNumHash; // list of catKeys which we are expected to parse
		/// <summary>
		/// Maps category key to Color; it is filled by Load and read by Paint for the key, and
		/// stays null until Load runs.
		/// </summary>
		Hashtable catColorHash;
		
		public MenuItem menuItem;
		
		LocationIndex locationIndex;

		bool visible;
		bool loaded;
		
		public Overlay(String file, LocationIndex sentLocationIndex)
		{
			log = new Log(Log.NOTICE);
			filename = file;
			locationIndex = sentLocationIndex;

			// strip off directory path, and .csv from end.
			name = file.Substring(file.LastIndexOf(slash)+1);
			name = name.Substring(0,name.LastIndexOf(".csv"));
			
			log.Debug("Creating overlay "+file);

			locationList = new ArrayList();

			menuItem = new MenuItem(name);
			// Always false at this point, since visible starts false.
			menuItem.Checked = visible;
			font = new System.Drawing.Font("Verdana", fontSize);
		} // eofn constructor overlay
		
		public bool Visible
        {
            get{ return visible; }
            set
            {
            	visible = value;
            	menuItem.Checked = value;

            	// now that we're visible we might need to load
            	if(visible && ! loaded)
            	{
					log.Debug("Map "+name+" is visible, but not yet loaded.");
					Load(filename);
            	}
            }
		}
           
		public String Name
		{
			get{ return name; }
		}

		private void Load(String filename)
		{
			log.Debug("Loading "+this.Name+" overlay data");
			// Both tables are rebuilt on each Load, so header roles and colours come from the
			// current file.
			catFieldNumHash = new Hashtable();
			catColorHash = new Hashtable();
			int colorPos = 0;
			
			String s;
            log.Debug("Loading layer "+filename);
            try
            {
				log.Debug("File opening: ["+filename+"]");
				StreamReader myData = File.OpenText(filename);
				log.Debug("File opened successfully.  Reading...");
				
				s = myData.ReadLine();
				int lineNum = 1;
				int latFieldNum = -1;
				int lonFieldNum = -1;
				// The id defaults to the first column when the header has no -Id column; latitude
				// and longitude have no default.
				int idFieldNum = 0;
				int valFieldNum = -1;
				// For each field this pattern gives its text and then an empty match, so real
				// fields sit at even indexes: "a,b" gives "a","","b","", and fieldNum runs 0, 2,
				// 4, i.e. twice the column index.
				Regex fieldsPattern = new Regex( pattern:"([^,]+)?" );
				while(s != null)
				{
					// process this row, getting lat, lon, cat
					double lat = 0;
					double lon = 0;
					// The size used when the file has no -Val column.
					double val = 3;
					String id = "";
					// Every empty field that a comma follows, at the start of the row or in a run
					// such as ",,,", becomes "-". A trailing empty field needs none: its match
					// still falls on an even index.
					s = (new Regex(pattern:"(?<=^|,)(?=,)")).Replace(s, replacement:"-");
					// Quotes are removed after splitting is prepared but before matching, so a
					// comma inside quotes still splits the field.
					s = (new Regex(pattern:"\"")).Replace(s, replacement:"");

					MatchCollection fields = fieldsPattern.Matches(s);
					string catKey = "";
					for(int fieldNum = 0; fieldNum < fields.Count; fieldNum+=2)
					{
						string fieldValue = fields[fieldNum].Value;
						if(lineNum == 1)
						{
							// note which fields we should use (headers)
							Regex latLabelPattern = new Regex( pattern:"-Lat\"?$|^lat$|^latitude$" );
							Regex lonLabelPattern = new Regex( pattern:"-Lon\"?|^lon$|^longitude$" );
							Regex catLabelPattern = new Regex( pattern:"-Cat.*$" );
							Regex valLabelPattern = new Regex( pattern:"-Val$" );
							Regex idLabelPattern = new Regex( pattern:"-Id\"?$" );

                            Match latLabelMatch = latLabelPattern.Match(fieldValue);
                            Match lonLabelMatch = lonLabelPattern.Match(fieldValue);
                            Match catLabelMatch = catLabelPattern.Match(fieldValue);
                            Match idLabelMatch = idLabelPattern.Match(fieldValue);
                            Match valLabelMatch = valLabelPattern.Match(fieldValue);

							if(latLabelMatch.Success)
							{
								log.Debug("Lat field:"+fieldNum);
								latFieldNum = fieldNum;
							}
							else if(lonLabelMatch.Success)
							{
								log.Debug("Lon field:"+fieldNum);
								lonFieldNum = fieldNum;
							}
							else if(idLabelMatch.Success)
							{
								log.Debug("Id field:"+fieldNum);
								idFieldNum = fieldNum;
							}
							else if(catLabelMatch.Success)
							{
								log.Debug("Cat field:"+fieldNum);
								catFieldNumHash.Add(fieldNum, true);
							}
							else if(valLabelMatch.Success)
							{
								log.Debug("Cat field:"+fieldNum);
								valFieldNum = fieldNum;
							}
						}
						else if(fieldNum == latFieldNum)
						{
							try
							{
								lat = double.Parse(fieldValue, CultureInfo.InvariantCulture);
							}
							catch
							{
								// The row is still added, with -9999 in place of the bad latitude.
								lat = -9999;
								log.Warning("Bad overlay latitude on line :"+lineNum);
							}
							finally
							{ }
						}
						else if(fieldNum == lonFieldNum)
						{
							try
							{
								lon = double.Parse(fieldValue, CultureInfo.InvariantCulture);
							}
							catch
							{
								lon = -9999;
								log.Warning("Bad overlay longitude on line :"+lineNum);
							}
							finally
							{ }
						}
						else if(fieldNum == valFieldNum)
						{
							try
							{
								val = double.Parse(fieldValue, CultureInfo.InvariantCulture);
							}
							catch
							{
								// An unparsable value becomes 0 rather than the default 3.
								val = 0;
								log.Warning("Bad overlay value on line :"+lineNum);
							}
							finally
							{ }
						}
						else if(fieldNum == idFieldNum)
						{
							// Because this branch comes after lat, lon and val, a column claimed
							// by one of those is never the id; with a lat header in column 0 and
							// no -Id header, id stays "".
							id = fieldValue;
						}
						else if(catFieldNumHash.ContainsKey(fieldNum))
						{
							// Category fields are joined in column order, e.g. "Red" and "Big"
							// give "Red:Big"; an empty field shows up as "-".
							if(catKey != "")
							{
								catKey += ":";
							}
							catKey += fieldValue;
						}
					} // foreach fields
					
					// The header row only sets up column roles and adds no location.
					if(lineNum != 1)
					{
						// find catkey in catHash...
						if(! catColorHash.ContainsKey(catKey))
						{
							// if it isn't in hash, make it - by looking at the array of available colors
							Color cc = colors[colorPos];
							// The ninth distinct key gets White again, the same as the first.
							colorPos = (colorPos + 1) % colors.Length;
							catColorHash.Add(catKey, cc);
						}
						
						log.Debug("Adding location: ["+lon+"],["+lat+"],["+catKey+"],["+id+"],["+val+"]");
						// Longitude is passed before latitude, and the size is capped at 10.
						locationList.Add(new Location(
							lon,
							lat,
							id,
							(System.Drawing.Color)catColorHash[catKey],
							Math.Min(val,10)
							));

						locationIndex.Add(id, new Location(lon, lat));
					}
					s = myData.ReadLine();
					lineNum += 1;
				} // eofn while
				
				myData.Close();
				// Set only after the whole file has been read, so a thrown exception leaves the
				// overlay unloaded.
				loaded = true;
            } // end try
            catch(FileNotFoundException e)
            {
                log.Warning("GeoData file read error");
                throw e;
            }
            finally
            {
            }
        }

		/// <summary>
		/// Returns the next free y below this overlay's key, or _yy unchanged when nothing is
		/// drawn.
		/// </summary>
		public int Paint(
			Object sender,
			Graphics g,
			int width,
			int height,
			double x,
			double y,
			double zoom,
			int _yy
		)
        {
			log.Debug("Painting "+name+
				"with width="+width+
				" height="+height+
				" x="+x+
				" y="+y+
				" zoom="+zoom+
				" _yy="+_yy);

			if(visible)
			{
				int i = 0;
	 			foreach(Location l in locationList)
				{
					// Overlay points are always drawn at full detail.
					l.Paint(sender, g, width, height, x, y, zoom, true);
					i++;
				}
				
				// paint keys
				// background
				int yy = _yy;
				int xx = 10;
				SolidBrush backgroundColor = new SolidBrush(Color.FromArgb(200,128,128,128));
				// A key is drawn only when there is more than one category.
				if(catColorHash.Count > 1)
				{
					// Each row is fontSize*1.5 = 15 pixels, so three categories give a background
					// 3*15+10 = 55 pixels tall.
					g.FillRectangle(backgroundColor, 5, yy, 200, catColorHash.Count*((int)(fontSize*1.5))+10);

					SolidBrush textColor = new SolidBrush(Color.White);
					g.DrawString("KEY for "+name, font, textColor, new RectangleF(xx, yy, 200, 20));
					// With _yy=10 and three keys, the title sits at 10, yy drops to 5, the keys go
					// at 20, 35 and 50, and 65 is returned.
					yy -= 5;
		 			ArrayList keys = new ArrayList(catColorHash.Keys);
		 			// Keys are sorted, so their order on screen does not follow the order in the
		 			// file.
		 			keys.Sort();
		 			foreach(String key in keys)
					{
						yy += (int)(fontSize*1.5);
						// The previous brush is disposed before each new one is created, and the
						// last one after the loop.
						textColor.Dispose();
						textColor = new SolidBrush((Color)catColorHash[key]);
						g.DrawString(key, font, textColor, new RectangleF(xx, yy, 200, 20));
					}
		 			textColor.Dispose();
		 			yy += (int)(fontSize*1.5);
	 			} // eofn if we have labels
	 			backgroundColor.Dispose();
	 			log.Debug("painted :"+i);
 				return yy;
 			}
 			else
 			{
	 			return _yy;
 			}
        } // eofn paint

		// generate a config for storage
		public string GetConfig()
		{
			// For name "towns" that is visible this yields "overlay-towns", "{", "
			// visible:True;", "}" and a blank line, each ending in CRLF.
			String ret = "";
			ret += "overlay-"+name+"\r\n";
			ret += "{\r\n";
			ret += "  visible:"+visible+";\r\n";
			ret += "}\r\n";
			ret += "\r\n";
			return ret;
		}

	} // eofn class 
} // eofn namespace
