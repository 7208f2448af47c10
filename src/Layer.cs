/*
 * Reads a fixed-width, section-based geographic text file into label points, arcs and annotation
 * labels, then draws them. The constructor builds the full path and calls Load at once, so a Layer
 * is fully read by the time construction returns. Load walks the file one line at a time. A line
 * that opens with three capitals or digits and a space selects the current mode, and every other
 * line is handled by that mode; some modes read further lines themselves. Annotation text also
 * goes into the caller's LocationIndex with the position of its first text vertex, and Paint later
 * draws points, arcs and labels with the layer colour.
 */
namespace Com.Galtetia
{
	using System;
	using System.Drawing;
	using System.Collections;
	using System.Globalization;
	using System.IO;
	using System.Windows.Forms;
	using System.Text.RegularExpressions;
	
	class Layer
	{
		/// <summary>
		/// The file name exactly as passed to the constructor, without its directory; filename
		/// below holds the joined path.
		/// </summary>
		String name = "";
		String filename = "";

		// Value information is at http://www.nsidc.org/data/atlas/ne_37f.html
		const int NONE = 0;	//temporary mode
		const int EXP  = 1;	//export mode
		const int LAB  = 2;	//label point mode
		const int TOL  = 3;	//tol
		const int TX7  = 4;	//annotation mode
		const int SIN  = 5;	//spatial index mode
		const int LOG  = 6;	//coverage log mode
		const int PRJ  = 7;	//projection mode
		const int IFO  = 8;	//information file mode;
		const int ARC  = 9;	//arc mode
		const int PAL  = 10;	//polygon arc list mode;

		Log log;
		/// <summary>
		/// Filled only from LAB rows, one Location for each row whose first column is not -1.
		/// </summary>
		ArrayList locationList;
		/// <summary>
		/// Filled only in ARC mode, one Arc per header row together with its coordinate lines.
		/// </summary>
		ArrayList arcList;
		/// <summary>
		/// Not created here: Load adds each annotation's text and anchor position to the index the
		/// caller passed in.
		/// </summary>
		LocationIndex locationIndex;
		Color color;
		ArrayList labelList;
		/// <summary>
		/// The platform separator as a string, so it can be concatenated between path and file.
		/// </summary>
		static string slash = "" + Path.DirectorySeparatorChar;
				
		public Layer( string path, string file, Color cc, LocationIndex sentLocationIndex)
		{
			log = new Log(Log.NOTICE);
			locationIndex = sentLocationIndex;

			name = file;
			log.Debug("Creating layer "+name);

			// With path "maps", file "coast" and '/' as separator this gives "maps/coast".
			filename = path + slash + file;
			arcList = new ArrayList();
			labelList = new ArrayList();
			locationList = new ArrayList();
			color = cc;
			// Loading runs inside the constructor, so a missing file or a parse exception escapes
			// from new Layer(...).
			Load(filename);
		}
		
		public LocationIndex LocationIndex
		{
			get { return locationIndex; }
		}
		
		public String Name
		{
			get { return name; }
		}
		
		public void Load(String filename)
		{
            log.Debug("Loading layer "+filename);
            StreamReader myData = null;
            
            try
            {
				log.Debug("File opening: ["+filename+"]");
				myData = File.OpenText(filename);
				log.Debug("File opened successfully.  Reading...");
				
				String s = myData.ReadLine();

				int lineNum = 1;
				int mode = NONE;
				// Any line matching this is treated as a section header, so a data row that starts
				// with three capitals or digits and a space would be taken as a header.
				Regex pattern = new Regex( pattern:"^([A-Z0-9]{3}) " );
                // The lazy group with the trailing " *$" leaves trailing spaces out of the export
                // name.
                Regex expPattern = new Regex( pattern:"^EXP +0 +(.+?) *$");
                Regex labPattern = new Regex( pattern:"^LAB +(.+?)$");
                Regex tolPattern = new Regex( pattern:"^TOL +(.+?)$");
                Regex tx7Pattern = new Regex( pattern:"^TX7 +(.+?)$");
                Regex sinPattern = new Regex( pattern:"^SIN +(.+?)$");
                Regex logPattern = new Regex( pattern:"^LOG +(.+?)$");
                Regex prjPattern = new Regex( pattern:"^PRJ +(.+?)$");
                Regex arcPattern = new Regex( pattern:"^ARC +(.+?)$");
                Regex palPattern = new Regex( pattern:"^PAL +(.+?)$");
                Regex ifoPattern = new Regex( pattern:"^IFO +(.+?)$");

                // Needs exactly 48 characters (10+10+14+14); a LAB row of any other length gets
                // only a warning.
                Regex labCoordPattern = new Regex( pattern:"^(.{10})(.{10})(.{14})(.{14})$");
                // Needs exactly 70 characters: seven right-aligned integer columns ten wide.
                Regex arcCoordPattern = new Regex( pattern:"^(.{10})(.{10})(.{10})(.{10})(.{10})(.{10})(.{10})$");

                Regex tol2Pattern = new Regex( pattern:"^(.{10})(.{10})(.{14})$");
                Regex pal2Pattern = new Regex( pattern:"^(.{10})(.{14})(.{14})(.{14})(.{14})$");
                // The section terminator, which has the same 70-character width as an ARC header
                // row.
                Regex coordEndPattern = new Regex( pattern:"^        -1         0         0         0         0         0         0$");
                
				// Each pass ends with one ReadLine at the bottom; branches that read extra lines
				// advance s themselves, so those lines are never seen as headers.
				while(s != null)
				{
					Match m = pattern.Match(s);
					if(m.Success)
					{
						// Every header pattern is tested, and the first success in the chain below
						// wins; a header matching none of them leaves mode unchanged and the line
						// is dropped.
						Match expMatch = expPattern.Match(s);
						Match labMatch = labPattern.Match(s);
						Match tolMatch = tolPattern.Match(s);
						Match tx7Match = tx7Pattern.Match(s);
						Match sinMatch = sinPattern.Match(s);
						Match prjMatch = prjPattern.Match(s);
						Match logMatch = logPattern.Match(s);
						Match arcMatch = arcPattern.Match(s);
						Match palMatch = palPattern.Match(s);
						Match ifoMatch = ifoPattern.Match(s);
						
						if(expMatch.Success)
						{
							Group g = expMatch.Groups[1];
							log.Debug("EXP Mode (export). Export file name='"+g+"'");
							mode = EXP;
						}
						else if(labMatch.Success)
						{
							Group g = labMatch.Groups[1];
							log.Debug("LAB mode (label point coordinates and topology). Precision='"+g+"'");
							mode = LAB;
						}
						else if(tolMatch.Success)
						{
							Group g = tolMatch.Groups[1];
							log.Debug("TOL mode (tolerence). Precision='"+g+"'");
							mode = TOL;
						}
						else if(tx7Match.Success)
						{
							Group g = tx7Match.Groups[1];
							log.Debug("TX7 mode (annotations). Precision='"+g+"'");
							mode = TX7;
							// Together with the read at the bottom of the loop, this skips the
							// line right after the TX7 header without parsing it.
							s = myData.ReadLine();
							lineNum += 1;
						}
						else if(sinMatch.Success)
						{
							Group g = sinMatch.Groups[1];
							log.Debug("SIN mode (Spatial Index). Precision='"+g+"'");
							mode = SIN;
						}
						else if(prjMatch.Success)
						{
							Group g = prjMatch.Groups[1];
							log.Debug("PRJ mode (Projection parameters). Precision='"+g+"'");
							mode = PRJ;
						}
						else if(logMatch.Success)
						{
							Group g = logMatch.Groups[1];
							log.Debug("LOG mode (Coverage History). Precision='"+g+"'");
							mode = LOG;
						}
						else if(arcMatch.Success)
						{
							Group g = arcMatch.Groups[1];
							log.Debug("ARC mode (Arc coordinates and topology). Precision='"+g+"'");
							mode = ARC;
						}
						else if(palMatch.Success)
						{
							Group g = palMatch.Groups[1];
							log.Debug("PAL mode (Polygon topology). Precision='"+g+"'");
							mode = PAL;
						}
						else if(ifoMatch.Success)
						{
							Group g = ifoMatch.Groups[1];
							log.Debug("IFO mode (INFO[?}). Precision='"+g+"'");
							mode = IFO;
						}
                    }
                    else
					{ //line didn't start with XXX
						// Non-header lines are interpreted according to the most recent header.
						switch(mode)
						{
							case NONE:
								log.Warning("Unable to handle line - Unknown mode");
								break;
							case EXP:
								log.Warning("GeoData file appears malformed.  Got an extra ine in EXP mode.");
								break;
							case LAB:
								{
									Match m2 = labCoordPattern.Match(s);
									if(m2.Success)
									{
										// Columns 2 and 3 are read as latitude and longitude, with a
										// dot whatever the locale; column 1 is only tested for -1,
										// and column 2 is never read.
										int id = int.Parse(""+m2.Groups[1]);
										Double lat = Double.Parse(""+m2.Groups[3], CultureInfo.InvariantCulture);
										Double lon = Double.Parse(""+m2.Groups[4], CultureInfo.InvariantCulture);
										// The terminator row is not a point.
										if(id != -1)
											locationList.Add(new Location(lat,lon));

										if(id == -1)
											mode = NONE;
										else
										{
	            							// This extra read skips the line after each point row,
	            							// so every LAB point takes two lines; the section ends
	            							// on a 48-character row whose first column is -1.
	            							s = myData.ReadLine();
											lineNum += 1;
										}
									}
									else
									{
										// The row is dropped and mode stays LAB, so the next line
										// is still read as LAB data.
										log.Warning("GeoData file LAB data appears malformed on line ["+lineNum+"]: ["+s+"].");
									}
								}
								break;
							case TOL:
								{
									// TOL rows are only checked for shape and nothing is stored;
									// the section ends at the 70-character terminator.
									Match m2 = tol2Pattern.Match(s);
									if(m2.Success)
									{
									}
									else
									{
										Match endmatch = coordEndPattern.Match(s);
										if(endmatch.Success)
										{
											mode = NONE;
										}
									}
								}
								break;
							case PAL:
								{
									// PAL rows are likewise matched but not stored, until the
									// terminator row.
									Match m2 = pal2Pattern.Match(s);
									if(m2.Success)
									{
									}
									else
									{
										Match endmatch = coordEndPattern.Match(s);
										if(endmatch.Success)
										{
											mode = NONE;
										}
									}
								}
								break;
							case ARC:
								{
									Match m2 = arcCoordPattern.Match(s);
									// The terminator row is as wide as an arc header, and ends the section.
									if(m2.Success && ! coordEndPattern.Match(s).Success)
									{
										// The seven header columns are parsed as integers; a
										// non-numeric column throws out of Load.
										Arc arc = new Arc();
										arc.coverageNum = int.Parse(""+m2.Groups[1]);
										arc.coverageId = int.Parse(""+m2.Groups[2]);
										arc.fromNode = int.Parse(""+m2.Groups[3]);
										arc.toNode = int.Parse(""+m2.Groups[4]);
										arc.leftPolygon = int.Parse(""+m2.Groups[5]);
										arc.rightPolygon = int.Parse(""+m2.Groups[6]);
										arc.numberOfCoordinates = int.Parse(""+m2.Groups[7]);

										// Two points fit on one line, so n points need (n+1)/2
										// lines: for n=5 that is 3 lines, read as 2+2+1 points. A
										// line matching neither width adds nothing but still
										// counts toward the loop.
										for(int i = 0; i < (arc.numberOfCoordinates+1) / 2; i++)
										{
											s = myData.ReadLine();
											lineNum += 1;
											
											Regex latLonPattern = new Regex( pattern:"^(.{14})(.{14})$" );
											Regex lonLatPattern = new Regex( pattern:"^(.{14})(.{14})(.{14})(.{14})$" );
											Match m3 = latLonPattern.Match(s);
											Match m4 = lonLatPattern.Match(s);
											if(m3.Success)
											{
												// The first 14-character column becomes the first
												// Location argument and the second column the
												// second.
												double lat = Double.Parse(""+m3.Groups[1], CultureInfo.InvariantCulture);
												double lon = Double.Parse(""+m3.Groups[2], CultureInfo.InvariantCulture);
												arc.Add(new Location(lat,lon));
											}
											else if(m4.Success)
											{
												double lat1 = Double.Parse(""+m4.Groups[1], CultureInfo.InvariantCulture);
												double lon1 = Double.Parse(""+m4.Groups[2], CultureInfo.InvariantCulture);
												double lat2 = Double.Parse(""+m4.Groups[3], CultureInfo.InvariantCulture);
												double lon2 = Double.Parse(""+m4.Groups[4], CultureInfo.InvariantCulture);
												arc.Add(new Location(lat1,lon1));
												arc.Add(new Location(lat2,lon2));
											}
										}
										// The arc is stored after its coordinate lines, and the
										// read at the bottom of the loop moves on to the next
										// header or terminator.
										arcList.Add(arc);
									}
									else
									{ //might be a coordinate line.  Continue...
										// Any other line in ARC mode is ignored unless it is the
										// terminator.
										Match endmatch = coordEndPattern.Match(s);
										if(endmatch.Success)
										{
											mode = NONE;
										}
										
									}
								}
								break;
							case TX7:
								{
									//annotation annotations
									Label label = new Label();

									Match m2 = coordEndPattern.Match(s);
									if(m2.Success)
									{
										log.Debug("End of TX7 Section");
										// The extra read skips the line after the terminator as
										// well.
										s = myData.ReadLine();
										lineNum += 1;
										mode = NONE;
									}
									else
									{
										// example
										// 0.100E+477         2         4        27         3         6   28.0320
										// 0.100E+101         1        25         0         3         6   31.0318
										Regex tx7Pattern2 = new Regex( pattern:"^(.{10})(.{10})(.{10})(.{10})(.{10})(.{10})(.{10})(.{10})$" );
										// The first record line needs exactly 80 characters in
										// eight ten-wide columns; on mismatch the label keeps its
										// defaults and reading still goes on.
										Match m3 = tx7Pattern2.Match(s);
										if(m3.Success)
										{
									 		label.userId = int.Parse(""+m3.Groups[1]);
									 		label.level = int.Parse(""+m3.Groups[2]);
									 		label.numTextLineVertices = int.Parse(""+m3.Groups[3]);
									 		label.numArrowVertices = int.Parse(""+m3.Groups[4]);
									 		label.font = int.Parse(""+m3.Groups[5]);
									 		label.chars = int.Parse(""+m3.Groups[7]);
									 	}
								 		else
								 		{
											log.Warning("Badly formed TX7 line(1) ["+lineNum+"].");
								 		}

										// On the second record line only the first column is kept,
										// as the justification.
										s = myData.ReadLine();
										lineNum += 1;
										
										Regex tx7Pattern3 = new Regex( pattern:"^(.{10})(.{10})(.{10})(.{10})(.{10})(.{10})(.{10})$" );
										Match m4 = tx7Pattern3.Match(s);
										if(m4.Success)
										{
									 		label.textJustification = int.Parse(""+m4.Groups[1]);
									 	}
								 		else
								 		{
											log.Warning("Badly formed TX7 line(2) ["+lineNum+"].");
								 		}

										// The next seven lines are read and discarded unparsed,
										// three and then four.
										s = myData.ReadLine();
										lineNum += 1;
										s = myData.ReadLine();
										lineNum += 1;
										s = myData.ReadLine();
										lineNum += 1;

										s = myData.ReadLine();
										lineNum += 1;
										s = myData.ReadLine();
										lineNum += 1;
										s = myData.ReadLine();
										lineNum += 1;
										s = myData.ReadLine();
										lineNum += 1;
										// Stays in place as the anchor if the first text vertex
										// line does not parse.
										Location textLocation = new Location(9999, 9999);											

										// Counts are used by magnitude, so a stored count of -3
										// still reads three vertex lines.
										for(int i = 0; i < Math.Abs(label.numTextLineVertices); i++)
										{
											Double c1 = 0;
											Double c2 = 0;

											s = myData.ReadLine();
											lineNum += 1;
											
											Regex tx7Pattern4 = new Regex( pattern:"^(.{14})(.{14})$" );
											Match m5 = tx7Pattern4.Match(s);
											if(m5.Success)
											{
												c1 = Double.Parse(""+m5.Groups[1], CultureInfo.InvariantCulture);
												c2 = Double.Parse(""+m5.Groups[2], CultureInfo.InvariantCulture);
												Location loc = new Location(c1,c2);
												// The first text vertex becomes the label's anchor
												// for the location index.
												if(i == 0)
												{
													textLocation = new Location(loc);
												}
												label.AddTextLineVertex(loc);
											}
											else
											{
												log.Warning("Badly formed TX7 Vertex");
											}
										}

										// Arrow vertices follow the text vertices and use the same
										// 28-character two-column layout.
										for(int i = 0; i < Math.Abs(label.numArrowVertices); i++)
										{
											Double c1 = 0;
											Double c2 = 0;

											s = myData.ReadLine();
											lineNum += 1;
											
											Regex tx7Pattern4 = new Regex( pattern:"^(.{14})(.{14})$" );
											Match m5 = tx7Pattern4.Match(s);
											if(m5.Success)
											{
												c1 = Double.Parse(""+m5.Groups[1], CultureInfo.InvariantCulture);
												c2 = Double.Parse(""+m5.Groups[2], CultureInfo.InvariantCulture);
												label.arrowVertices.Add(new Location(c1,c2));
											}
											else
											{
												log.Warning("Badly formed TX7 Vertex");
											}
										}
									 	
										// The label text is the whole next line, taken unparsed,
										// including any leading spaces.
										label.text = myData.ReadLine();
										log.Debug("Label: ["+label.text+"]");
										log.Debug("Created label:" + label.toString());
										labelList.Add(label);

										// The label text is indexed at its anchor, or at (9999,
										// 9999) if the first text vertex never parsed.
										locationIndex.Add( label.text, textLocation );
								 	}
								}
								break;
							case SIN:
								log.Debug("SIN mode not implemented");
								break;
							case PRJ:
								log.Debug("PRJ mode not implemented");
								break;
							case LOG:
								log.Debug("LOG mode not implemented");
								break;
							case IFO:
								log.Debug("IFO mode not implemented");
								break;
							default:
								log.Warning("GeoData default case reached?!");
								break;
						} // eof mode switch
					} // eof if the line did not match XXX
			
					s = myData.ReadLine();
					lineNum += 1;
					// Lets the form handle pending window messages between lines, so the UI keeps
					// responding during a long load.
					Application.DoEvents();	// keep things responsive
				} // eof while
            
                myData.Close();
            } // end try
            catch(FileNotFoundException e)
            {
                log.Warning("GeoData file read error");
                // Only a missing file gets this warning before being rethrown; parse exceptions
                // pass through without it.
                throw e;
            }
            finally
            {
                // A parse error also closes the file on its way out.
                if(myData != null) myData.Close();
            }
        }

        /// <summary>
        /// The view arguments are handed unchanged to each item's own Paint.
        /// </summary>
        public void Paint(
        	Object sender,
        	Graphics g,
        	int width,
        	int height,
        	double x,
        	double y,
        	double zoom,
        	bool fullDetail,
        	int penWidth)
        {
			log.Debug("Painting "+name+
				"with width="+width+
				" height="+height+
				" x="+x+
				" y="+y+
				" zoom="+zoom+
				" penWidth="+penWidth);
        	
 			// Items are drawn as points, then arcs, then labels, so labels land on top; labels
 			// receive no pen width.
 			foreach(Location l in locationList)
			{
				l.Paint(sender, g, width, height, x, y, zoom, fullDetail, color, penWidth);
			}
 			foreach(Arc a in arcList)
			{
				a.Paint(sender, g, width, height, x, y, zoom, fullDetail, color, penWidth);
			}

 			foreach(Label label in labelList)
			{
				label.Paint(sender, g, width, height, x, y, zoom, fullDetail, color);
			}
        }
	}
}
