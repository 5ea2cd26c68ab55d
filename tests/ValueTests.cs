/*
 * Values are written to and read back from a Drive's parameters through xLineDevice sub
 * parameters, and ReadParaStream and WriteParaStream are called directly on a UdpChannel. The
 * tests check type conversion, string truncation, and what a second device sees of the stored
 * values. They also check how the drive's error replies become xLineException errors and texts.
 * The last test checks that a read fails with ReadError once the Drive is stopped.
 */
using System;
using Vendor.DriveServiceTool.Interfaces;
using Vendor.DriveServiceTool.xline;
using Xunit;

namespace xline.Tests
{
	/// <summary>J6: values read and written, and the drive's error codes.</summary>
	public class ValueTests
	{
		[Fact]
		public void EveryDataTypeIsWrittenAndReadBack()
		{
			using (Drive drive = new Drive("127.0.0.5"))
			{
				IPara motor = drive.Device()[0].Parameter(100);
				// Sub parameters 0 to 6 of parameter 100 take these values in order, one per data
				// type, and each must read back unchanged.
				double[] values = { 7, 4500, 4000000000, -100, -999, -123456, 3.75 };
				for (uint i = 0; i < values.Length; i++)
				{
					motor[i].DirectAsDouble = values[i];
					Assert.Equal(values[i], motor[i].DirectAsDouble);
				}
				// Sub parameter 7 reads 0 back as the text False.
				motor[7].DirectAsDouble = 0;
				Assert.Equal("False", motor[7].DirectAsString);
				motor[1].DirectAsString = "1234";
				Assert.Equal("1234", motor[1].DirectAsString);

				// a second device reads what the drive stored
				xLineDevice other = drive.Device();
				// A freshly created device reads sub parameter 5 as -123456, the value written
				// through the first device, so the value was stored by the drive and not only
				// cached.
				Assert.Equal(-123456.0, other[0].Parameter(100)[5].DirectAsDouble);

				ISubPara label = other[0].Parameter(102)[0];
				label.DirectAsString = "Park";
				Assert.Equal("Park", label.DirectAsString);
				label.DirectAsString = "ABCDEFGHIJ";
				// A 10 character text comes back as its first five characters followed by three
				// dots, 8 characters in all.
				Assert.Equal("ABCDE...", label.DirectAsString);
				ISubPara comment = other[0].Parameter(103)[0];
				comment.DirectAsString = "second profile";
				Assert.Equal("second profile", comment.DirectAsString);
				// Writing parameter 103 leaves the text of parameter 102 as it was.
				Assert.Equal("ABCDE...", other[0].Parameter(102)[0].DirectAsString);
			}
		}

		[Fact]
		public void DriveErrorsBecomeExceptionsWithTheirTexts()
		{
			using (Drive drive = new Drive("127.0.0.5"))
			{
				UdpChannel channel = drive.Open();
				byte[] data = null;
				// Parameter 9999 does not exist on the drive, so the reply becomes ParaNotPresent
				// with the drive's quoted text.
				xLineException e = Assert.Throws<xLineException>(() => channel.ReadParaStream(-1, 9999, 0, 1, ref data));
				Assert.Equal(xLineChannel.Errors.ParaNotPresent, e.Error);
				Assert.Equal("The device reported a \"Parameter not present\" error.", e.Message);

				e = Assert.Throws<xLineException>(() => channel.WriteParaStream(-1, 106, 0, BitConverter.GetBytes(5u)));
				Assert.Equal(xLineChannel.Errors.ParaWriteProtection, e.Error);
				Assert.Equal("Device responded \"parameter write protection\" to the command \"Write parameter text field\"", e.Message);

				// Reading parameter 101 with the arguments 2 and 3 is answered with an index
				// error.
				e = Assert.Throws<xLineException>(() => channel.ReadParaStream(-1, 101, 2, 3, ref data));
				Assert.Equal(xLineChannel.Errors.ParaIndexError, e.Error);
			}
		}

		[Fact]
		public void WriteToAProtectedParameterFailsAndKeepsTheDrivesValue()
		{
			using (Drive drive = new Drive("127.0.0.5"))
			{
				ISubPara hours = drive.Device()[0].Parameter(106)[0];
				xLineException e = Assert.Throws<xLineException>(() => hours.DirectAsDouble = 5);
				Assert.Contains("parameter write protection", e.AdditionalInfo);
				// After the refused write, parameter 106 still reads the drive's value 1234.
				Assert.Equal(1234.0, hours.DirectAsDouble);
			}
		}

		[Fact]
		public void FailedReadIsRetriedAndEndsWhenTheDriveIsGone()
		{
			using (Drive drive = new Drive("127.0.0.5"))
			{
				ISubPara hours = drive.Device()[0].Parameter(106)[0];
				// Once the Drive is stopped, the read gets no answer and ends with a ReadError
				// rather than a value. Start is called again before the using block disposes the
				// Drive.
				drive.Stop();
				xLineException e = Assert.Throws<xLineException>(() => hours.DirectAsDouble.ToString());
				Assert.Equal("ReadError", e.Error.ToString());
				drive.Start();
			}
		}
	}
}
