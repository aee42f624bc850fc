/*
 * Tests the data-access classes against the store that TestDb.Init prepares: typed settings,
 * name-value lookups, users with roles and surveys, login, OTP and password changes, refresh
 * tokens, the log stores and a generic CRUD store. xUnit builds a new instance of a test class for
 * each test, so every constructor here runs TestDb.Init before every test. UserTests also saves an
 * admin role and three surveys, two of them for client initech, and its tests depend on those.
 * Users get a Guid in their name so that saving the same user name twice cannot happen across
 * tests or runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aldabex.PollStudio.DAL;
using Aldabex.PollStudio.Helpers;
using Aldabex.PollStudio.Models;
using Xunit;

namespace BackEnd.Tests
{
    public class SettingsTests
    {
        public SettingsTests()
        {
            TestDb.Init();
        }

        [Fact]
        public void Settings_AreReadByType()
        {
            Assert.Equal(TestDb.BaseDir, AppSettingDAL.BaseDir);
            Assert.Equal(TestDb.BaseDir + "/Files", AppSettingDAL.FilesDir);
            // The fixture's TemplatesDir setting is expected to be empty, unlike BaseDir and
            // FilesDir, which are checked against TestDb.BaseDir.
            Assert.Equal("", AppSettingDAL.TemplatesDir);
            Assert.Equal(500, AppSettingDAL.GetInt("MAX_ROWS"));
            Assert.Equal(true, AppSettingDAL.GetBoolean("UPLOAD_ON"));
            // RATE is expected to parse as 2.5, while RATE_TEXT holds "high" and is read only as
            // text.
            Assert.Equal(2.5f, AppSettingDAL.GetFloat("RATE"));
            // A base offset of 5.5 hours checks that the stored time-zone setting becomes a
            // TimeZoneInfo rather than raw text.
            Assert.Equal(TimeSpan.FromHours(5.5), AppSettingDAL.TimeZone.BaseUtcOffset);
            Assert.Equal("high", AppSettingDAL.GetDetails("RATE_TEXT").Value);
            Assert.Contains(AppSettingDAL.GetList(), x => x.Name == "SMS_API");
        }

        [Fact]
        public void Settings_FirstStoredValueWinsAndAMissingOrNonNumberGivesNull()
        {
            // Reading every setting before the save matters: after the save GetAllSettings still
            // gives "500" while GetDetails gives the new "10".
            AppSettingDAL.GetAllSettings();
            AppSettingDAL.Save(new AppSetting { Name = "MAX_ROWS", Value = "10" });

            Assert.Equal("500", AppSettingDAL.GetAllSettings()["MAX_ROWS"]);
            Assert.Equal("10", AppSettingDAL.GetDetails("MAX_ROWS").Value);
            // "high" cannot be read as a number, so GetFloat gives null rather than throwing, and
            // an unknown name gives null from GetInt too.
            Assert.Null(AppSettingDAL.GetFloat("RATE_TEXT"));
            Assert.Null(AppSettingDAL.GetInt("MISSING"));
            // Restores the fixture value, because Settings_AreReadByType expects MAX_ROWS to be
            // 500.
            AppSettingDAL.Save(new AppSetting { Name = "MAX_ROWS", Value = "500" });
        }

        [Fact]
        public void NameValues_AreLookedUpByGroupAndName()
        {
            Assert.Equal("1", NameValueDAL.Get("Status", "Complete").Value);
            Assert.Null(NameValueDAL.Get("Status", "Missing"));
            // Only the Status group is listed, with each Id taken from the stored value, so
            // "Complete" with value "1" gives "Complete:1".
            Assert.Equal(new[] { "Complete:1", "Terminated:3" }, NameValueDAL.GetListIdName("Status").Select(x => x.Name + ":" + x.Id));
            // The fixture holds three name-values in all: Complete and Terminated in Status and
            // Red in Color.
            Assert.Equal(3, NameValueDAL.GetList().Count);
            // GetDictionary keys each entry by group and name joined with an underscore.
            Assert.Equal("#f00", NameValueDAL.GetDictionary()["Color_Red"].Value);
        }
    }

    public class UserTests
    {
        public UserTests()
        {
            TestDb.Init();
            AuthRoleDAL.Save(new AuthRole { Id = "admin", Permissions = new List<string> { "survey.edit", "data.export" } });
            new SurveyDAL().Save(new Survey { Code = "U1", ClientId = "initech" });
            new SurveyDAL().Save(new Survey { Code = "U2", ClientId = "initech" });
            new SurveyDAL().Save(new Survey { Code = "U3", ClientId = "other" });
        }

        private static AuthUser SaveUser(string userName, string[] surveyIds = null)
        {
            // The hash of "secret" is stored, and the tests log in with the plain "secret", so
            // Find must hash its password argument the same way.
            var user = new AuthUser { UserName = userName, Name = "User " + userName, Email = userName + "@example.org", PasswordHash = Util.GetHash("secret"), RoleId = "admin", ClientId = "initech", SurveyIds = surveyIds };
            AuthUserDAL.Save(user, true);
            return user;
        }

        [Fact]
        public void SaveAndFind_LogsInWithRoleAndSurveys()
        {
            var user = SaveUser("Asha" + Guid.NewGuid().ToString("N"), new[] { "U1" });

            // The user name is upper-cased here, so this lookup also checks that names match
            // regardless of case.
            var found = AuthUserDAL.Find(user.UserName.ToUpper(), "secret");

            Assert.Equal(user.Id, found.Id);
            Assert.True(found.HasPermission("data.export"));
            // Permission names, unlike user names, must match exactly: "Data.Export" is refused
            // though "data.export" is granted.
            Assert.False(found.HasPermission("Data.Export"));
            Assert.Equal(new[] { "U1" }, found.Surveys.Select(x => x.Code));
            Assert.Null(AuthUserDAL.Find(user.UserName, "wrong"));
            Assert.Contains(AuthUserDAL.GetList(), x => x.Id == user.Id);
        }

        [Fact]
        public void GetDetails_FillsRoleAndAllTheClientsSurveysWhenNoneAreListed()
        {
            var user = SaveUser("Ravi" + Guid.NewGuid().ToString("N"));

            var details = AuthUserDAL.GetDetails(user.Id);

            Assert.Equal("admin", details.Role.Id);
            // With no SurveyIds, all of client initech's surveys (U1 and U2, not U3) are filled
            // in; sorted because their order is not fixed.
            Assert.Equal(new[] { "U1", "U2" }, details.Surveys.Select(x => x.Code).OrderBy(x => x));
            Assert.Null(AuthUserDAL.GetDetails("missing"));
        }

        [Fact]
        public void OtpAndPassword_FindTheUserAndLetTheNewPasswordLogIn()
        {
            var user = SaveUser("Meera" + Guid.NewGuid().ToString("N"));

            Assert.Equal(user.Id, AuthUserDAL.FindByEmail(user.Email).Id);
            AuthUserDAL.UpdateOTP(user.Id, "4321");
            Assert.Equal(user.Id, AuthUserDAL.FindUserByOTP(user.Id, "4321").Id);
            // A wrong OTP for the right user gives null.
            Assert.Null(AuthUserDAL.FindUserByOTP(user.Id, "1111"));

            AuthUserDAL.UpdatePassword(user.Id, "new-secret");
            // The old password stops working once UpdatePassword has run.
            Assert.Null(AuthUserDAL.Find(user.UserName, "secret"));
            Assert.Equal(user.Id, AuthUserDAL.Find(user.UserName, "new-secret").Id);
        }

        [Fact]
        public void Roles_AreSavedAndListed()
        {
            AuthRoleDAL.Save(new AuthRole { Id = "viewer", Permissions = new List<string> { "data.view" } });

            Assert.Equal(new[] { "data.view" }, AuthRoleDAL.GetDetails("viewer").Permissions);
            Assert.Contains(AuthRoleDAL.GetList(), x => x.Id == "admin");
        }
    }

    public class TokenAndLogTests
    {
        public TokenAndLogTests()
        {
            TestDb.Init();
        }

        [Fact]
        public void RefreshTokens_AreStoredUpdatedAndOnlyExpiredOnesRemoved()
        {
            var live = new AuthRefreshToken { Id = Guid.NewGuid().ToString(), UserId = "u-live", IssuedOn = DateTime.UtcNow, ExpiresOn = DateTime.UtcNow.AddHours(1) };
            // Expired one day ago, so RemoveExpired must delete it, while the token expiring in an
            // hour stays.
            var expired = new AuthRefreshToken { Id = Guid.NewGuid().ToString(), UserId = "u-expired", IssuedOn = DateTime.UtcNow.AddDays(-2), ExpiresOn = DateTime.UtcNow.AddDays(-1) };
            AuthRefreshTokenDAL.Insert(live);
            AuthRefreshTokenDAL.Insert(expired);
            live.AudienceId = "mobile";
            // AudienceId is changed after insert, so the later lookup checks that Update wrote it
            // back.
            AuthRefreshTokenDAL.Update(live);

            AuthRefreshTokenDAL.RemoveExpired();

            Assert.Equal("mobile", AuthRefreshTokenDAL.FindByUserId("u-live").AudienceId);
            Assert.Equal(live.Id, AuthRefreshTokenDAL.GetDetails(live.Id).Id);
            Assert.Null(AuthRefreshTokenDAL.GetDetails(expired.Id));
        }

        [Fact]
        public void Logs_AreSavedWithIds()
        {
            // The assertion below expects LogLevel.Error to be stored as 3.
            var log = new Log { Message = "one", Level = (int)LogLevel.Error };
            new LogDAL().Save(log);
            // A list of logs is saved through the overload that takes a List.
            new LogDAL().Save(new List<Log> { new Log { Message = "batch" } });
            Logger.Log("info message");
            Logger.LogDebug("debug message");
            var email = new EmailLog { To = "a@example.org", Subject = "Hi" };
            EmailLogDAL.Save(email);
            var sms = new SmsLog { MobileNos = "9999999999", Message = "Hi" };
            SmsLogDAL.Save(sms);
            var otp = new OtpLog { MobileNo = "9999999999", Otp = 1234 };
            // Single() below needs the "L1" store to hold only this one OTP when the test runs.
            new OtpLogDAL("L1").Insert(otp);

            var logs = new LogDAL().GetQueryable().ToList();
            Assert.False(string.IsNullOrEmpty(log.Id));
            Assert.Contains(logs, x => x.Id == log.Id && x.Level == 3);
            Assert.Contains(logs, x => x.Message == "batch");
            Assert.Contains(logs, x => x.Message == "info message" && x.Level == (int)LogLevel.Info);
            Assert.Contains(logs, x => x.Message == "debug message" && x.Level == (int)LogLevel.Debug);
            Assert.Equal("Hi", EmailLogDAL.GetQueryable().First(x => x.Id == email.Id).Subject);
            Assert.Equal("9999999999", SmsLogDAL.GetQueryable().First(x => x.Id == sms.Id).MobileNos);
            Assert.Equal(1234, new OtpLogDAL("L1").GetQueryable().Single().Otp);
        }

        [Fact]
        public void CrudDAL_InsertsAndLists()
        {
            // A store named "CrudTest" that holds NameValue items; it is listed back in insertion
            // order: a, then b and c from the batch.
            var dal = new CrudDAL<NameValue>("CrudTest");
            dal.Insert(new NameValue("G", "a", "1"));
            dal.Insert(new List<NameValue> { new NameValue("G", "b", "2"), new NameValue("G", "c", "3") });

            Assert.Equal(new[] { "a", "b", "c" }, dal.GetList().Select(x => x.Name));
        }
    }
}
