using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Com.Galtetia;
using Xunit;

public class GpsTests
{
	// The port name is opened relative to bin/ by the CreateFile stand-in; here it is a FIFO.
	static void Send(string fifo, string sentence, GpsDevice gps, double latitude)
	{
		using (StreamWriter writer = new StreamWriter(new FileStream(fifo, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)))
			writer.Write(sentence + "\r\n");
		for (int i = 0; i < 100 && Math.Abs(gps.LastLocation.y - latitude) > 0.001; i++) Thread.Sleep(50);
	}

	[Fact]
	public void GpggaSentenceFromThePortSetsTheLocation()
	{
		string port = "gps-test-" + Guid.NewGuid().ToString("N");
		string fifo = Path.Combine(WindowTests.StartInBin(), port);
		Process.Start("mkfifo", fifo).WaitForExit();
		GpsDevice gps = new GpsDevice(port);
		try
		{
			Assert.True(gps.Connected);
			Assert.True(gps.IsStale());

			Send(fifo, "$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47", gps, 48.1173);
			Assert.Equal(48.1173, gps.LastLocation.y, 4);
			Assert.Equal(11.5167, gps.LastLocation.x, 4);
			Assert.False(gps.IsStale());

			Send(fifo, "$GPGGA,123520,4807.038,S,01131.000,W,1,08,0.9,545.4,M,46.9,M,,*47", gps, -48.1173);
			Assert.Equal(-48.1173, gps.LastLocation.y, 4);
			Assert.Equal(-11.5167, gps.LastLocation.x, 4);

			// with no more sentences the fix goes stale after ten seconds
			for (int i = 0; i < 300 && !gps.IsStale(); i++) Thread.Sleep(50);
			Assert.True(gps.IsStale());
		}
		finally
		{
			gps.Dispose();
			File.Delete(fifo);
		}
	}
}
