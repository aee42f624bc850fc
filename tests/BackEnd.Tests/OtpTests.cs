/*
 * Checks the OTP sender, which returns the SMS gateway's reply text and writes one log entry per
 * send to the survey's OTP log, marked as success or failure.
 */
using System.Linq;
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Helpers;
using Xunit;

namespace BackEnd.Tests
{
    public class OtpTests
    {
        public OtpTests()
        {
            TestDb.Init();
        }

        [Fact]
        public void SendOtp_ReturnsTheGatewaysReplyAndLogsIt()
        {
            // With no gateway URL given, the default gateway's reply starts with "OK " and ends
            // with the number and the message.
            var reply = OtpUtil.SendOtp("OT1", "Your OTP is 4821", 4821, "9876543210");

            Assert.StartsWith("OK ", reply);
            Assert.EndsWith("sent to 9876543210: Your OTP is 4821", reply);
            var log = new OtpLogDAL("OT1").GetQueryable().Single();
            Assert.True(log.Success);
            Assert.Equal(reply, log.Response);
            Assert.Equal(4821, log.Otp);
            Assert.Equal("9876543210", log.MobileNo);
            // The async variant returns the same kind of reply through its task's Result.
            Assert.EndsWith("sent to 9000000001: Code 7", OtpUtil.SendOtpAsync("OT1", "Code 7", 7, "9000000001").Result);
        }

        [Fact]
        public void SendOtp_WithNoGatewayListeningGivesTheErrorAndLogsTheFailure()
        {
            // The template's #MOBILE_NOS# and #MESSAGE# placeholders are filled in. Nothing
            // listens on this port, so the caller gets a fixed error text and the log keeps the
            // exception text.
            var reply = OtpUtil.SendOtp("OT2", "Your OTP is 1111", 1111, "9876543210", "http://127.0.0.1:5099/sms?mobile=#MOBILE_NOS#;message=#MESSAGE#");

            Assert.Equal("Error while sending OTP", reply);
            var log = new OtpLogDAL("OT2").GetQueryable().Single();
            Assert.False(log.Success);
            Assert.Contains("WebException", log.Response);
        }
    }
}
