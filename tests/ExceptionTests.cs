/*
 * Checks that an xLineException built from a channel error code takes its message from the
 * resource text for that code.
 */
using Vendor.DriveServiceTool.xline;
using Xunit;

namespace xline.Tests
{
	public class ExceptionTests
	{
		[Fact]
		public void MessageComesFromTheResources()
		{
			xLineException e = new xLineException(UdpChannel.Errors.ReceiveTimeOut, "Para_Read, parameter 2[0]");
			Assert.Equal("Timeout while waiting for a reply from the drive. The service would have been {0}.", e.Message);
		}
	}
}
