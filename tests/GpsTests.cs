using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Com.Galtetia;
using Xunit;

public class GpsTests
{
	// The port name is opened relative to bin/ by the CreateFile stand-in; here it is a FIFO.
	static string Fifo(string port)
	{
		string fifo = Path.Combine(WindowTests.StartInBin(), port);
		Process.Start("mkfifo", fifo).WaitForExit();
		return fifo;
	}

	// A read that Disconnect leaves waiting holds a pool thread until a line reaches its port:
	// one is sent before the FIFO goes, so that it does not starve the next test's reads.
	static void Release(string fifo)
	{
		using (FileStream stream = new FileStream(fifo, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)) stream.WriteByte((byte)'\n');
		File.Delete(fifo);
	}

	// opened for reading too, so that the open does not wait for a reader that never comes
	static void Send(string fifo, string sentence, GpsDevice gps, double latitude)
	{
		using (StreamWriter writer = new StreamWriter(new FileStream(fifo, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)))
			writer.Write(sentence + "\r\n");
		for (int i = 0; i < 100 && Math.Abs(gps.LastLocation.y - latitude) > 0.001; i++) Thread.Sleep(50);
	}

	[Fact]
	public void GpggaSentenceFromThePortSetsTheLocation()
	{
		// under a locale whose decimal separator is a comma, for the reader thread too
		DataTests.InGerman(ReadSentences);
	}

	void ReadSentences()
	{
		string port = "gps-test-" + Guid.NewGuid().ToString("N");
		string fifo = Fifo(port);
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
			Release(fifo);
		}
	}

	[Fact]
	public void OkInTheDialogReconnectsOnThePortTyped()
	{
		string first = "gps-test-" + Guid.NewGuid().ToString("N"), second = "gps-test-" + Guid.NewGuid().ToString("N");
		string firstFifo = Fifo(first), secondFifo = Fifo(second);
		GpsDevice gps = new GpsDevice(first);
		try
		{
			gps.Show();
			gps.Controls.OfType<TextBox>().Single().Text = second;
			gps.Controls.OfType<Button>().Single().PerformClick();

			Send(secondFifo, "$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47", gps, 48.1173);
			Assert.Equal(48.1173, gps.LastLocation.y, 4);
			Assert.True(gps.Connected);
		}
		finally
		{
			gps.Dispose();
			Release(firstFifo);
			Release(secondFifo);
		}
	}
}
