/*
 * Manages the single licence row stored in the licence database: it decodes the row's key into
 * licence data, counts the days left, validates and registers a new key, and emails administrators
 * as expiry nears or passes. Every database access takes the first row of LicenceKeys in its own
 * short-lived context, so members share state only through that row's Key, SerialNumber,
 * SetupTime, IsActive, IsNotifyExpired and SendMailTime columns. Day counts flow from
 * CurrentLicence through the private CalcCountDownDays into the static day counter. Registration
 * goes through the string UpdateLicence, which decodes, validates, checks for a duplicate, then
 * rewrites the row and resets its notification state. SendExpireNotifyMail and
 * WriteAndNotifySystemLog use SendMailTime and IsNotifyExpired so that a reminder goes out at most
 * once a day and the expiry notice only once until the flag is cleared.
 */
using Mivolix.PrintAdmin.Common;
using Mivolix.PrintAdmin.Licence.Internal.Entity;
using Mivolix.PrintAdmin.Licence.Model;
using Mivolix.PrintAdmin.SendMail;
using Mivolix.PrintAdmin.SendMail.Model;
using Mivolix.PrintAdmin.User;
using Mivolix.PrintAdmin.User.Model;
using System;
using System.Linq;
using System.Data.Entity.Migrations;
using Mivolix.PrintAdmin.Common.Exception;
using System.Globalization;
using Mivolix.PrintAdmin.Common.Logger;
using Mivolix.PrintAdmin.Resources;

namespace Mivolix.PrintAdmin.Licence
{
    /// <summary>
    /// Holds no state besides the unit-test flag; every property read goes back to the database, so
    /// two reads can differ if the row changes in between.
    /// </summary>
    public class LicenceManager
    {
        #region フィールド

        /// <summary>
        /// シリアル番号のヘッダー
        /// </summary>
        private const string LicenseHeader = "SEJ01";

        /// <summary>
        /// 有効期限切れ日数
        /// </summary>
        private const int ExpiredDayValue = 0;

        /// <summary>
        /// メール通知アラート日数
        /// </summary>
        private int[] expiredNotifyDays = new int[] { 10, 30 };

        /// <summary>
        /// ユニットテストモードフラグ
        /// </summary>
        private readonly bool unitTestMode = false;
        #endregion

        #region コンストラクタ


        /// <summary>
        /// ユニットテストモードなしで、ライセンスマネージャを初期化します。
        /// </summary>
        public LicenceManager()
        {
        }

        /// <summary>
        /// ユニットテストモードを指定して、ライセンスマネージャを初期化します。
        /// </summary>
        /// <param name="unitTestMode">ユニットテストモードが有効であるかどうか。</param>
        public LicenceManager(bool unitTestMode)
        {
            // Only CurrentLicence checks this flag, returning the trial licence without touching
            // the database; all other members still read the database.
            this.unitTestMode = unitTestMode;
        }

        #endregion

        #region プロパティ

        /// <summary>
        /// 残り日数
        /// エラー時はnullを返却
        /// </summary>
        public int? CountDownDays
        {
            // Uses the notified check, so a setup-relative licence already marked as notified
            // reports 0 even if its period has not run out; null means the licence has no end
            // date.
            get
            {
                LicenceData data = CurrentLicence;

                return CalcCountDownDays(data);
            }
        }

        /// <summary>
        /// 現在のライセンス情報
        /// </summary>
        public LicenceData CurrentLicence
        {
            // Falls back to the trial licence in unit-test mode or when the stored row has no key,
            // as after UpdateLicensViolations clears it; otherwise the stored row is decoded
            // through GetLicenceData.
            get
            {
                if (unitTestMode)
                {
                    return TrialLicence;
                }

                using (LicenceDbContext dbcontext = LicenceDbContext.CreateDbContext())
                {
                    LicenceKey licenceKey = dbcontext.LicenceKeys.FirstOrDefault();

                    if (String.IsNullOrEmpty(licenceKey.Key))
                    {
                        return TrialLicence;
                    }

                    return GetLicenceData(licenceKey);
                }
            }
        }

        /// <summary>
        /// ライセンスキーの状態を取得/設定します。
        /// </summary>
        public bool IsActive
        {
            // Reads IsActive of the first stored row.
            get
            {

                using (LicenceDbContext dbcontext = LicenceDbContext.CreateDbContext())
                {
                    // ライセンスキー情報テーブルから、データを取得
                    LicenceKey licenceKey = dbcontext.LicenceKeys.FirstOrDefault();
                    return licenceKey.IsActive;
                }

            }
            // Loads the first row, changes only IsActive and saves it back.
            set
            {
                using (LicenceDbContext dbContext = LicenceDbContext.CreateDbContext())
                {
                    LicenceKey licenceKey = dbContext.LicenceKeys.FirstOrDefault();
                    licenceKey.IsActive = value;
                    dbContext.LicenceKeys.AddOrUpdate(licenceKey);
                    dbContext.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Flag for LicenseViolations mail
        /// </summary>
        public bool IsLicensViolations
        {
            // True only for the state UpdateLicensViolations writes: the row is inactive and
            // already marked as expiry-notified. An inactive row whose notice has not gone out
            // gives false.
            get
            {

                using (LicenceDbContext dbcontext = LicenceDbContext.CreateDbContext())
                {
                    // ライセンスキー情報テーブルから、データを取得
                    LicenceKey licenceKey = dbcontext.LicenceKeys.FirstOrDefault();
                    if (licenceKey.IsActive == false && licenceKey.IsNotifyExpired == true)
                    {
                        return true;
                    }

                    return false;
                }

            }

        }

        /// <summary>
        /// ライセンスの有効期限日数を取得します。
        /// </summary>
        public DateTime? ExpiredDate
        {
            // Turns the day count into a date by adding count minus one to today, so with 30 days
            // left the result is today plus 29. The count is recomputed with the notified check
            // off, so a notified but still running setup-relative licence gives its real last day;
            // once the period has passed the count is 0 and the result is yesterday. CountDownDays
            // is read first only to return null when there is no end date.
            get
            {
                // 残日数を期限日数に置き換える（有効期限日当日は含めない）
                if (this.CountDownDays != null)
                {
                    var data = this.CurrentLicence;
                    int daysToLastDay = this.CalcCountDownDays(data, false).Value - 1;
                    return DateTime.Today.AddDays(daysToLastDay);
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// 試用版のライセンス情報
        /// </summary>
        private LicenceData TrialLicence
        {
            // Builds a new LicenceData on every read, so callers never share one trial instance.
            get
            {
                return new LicenceData();
            }
        }

        #endregion

        #region パブリックメソッド

        /// <summary>
        /// 有効期限日数までの残り日数計算
        /// </summary>
        /// <param name="expiredDate">有効期限日</param>
        /// <returns>数</returns>
        public static int CalcCountDownDays(DateTime expiredDate)
        {
            // Counts days from today to the midnight after expiredDate, so the expiry day itself
            // counts: expiry today gives 1, tomorrow gives 2, yesterday gives 0. The time of day
            // of expiredDate is dropped by .Date after the day is added.
            DebugLog.Write()(expiredDate);
            // 計算では日単位の差を取る

            DateTime today = DateTime.Today;
            // 有効期限日数に翌日を足しているので、有効期限日となるようにしてみます
            DateTime lastDate = expiredDate.AddDays(1).Date;

            // 期限切れの場合にはゼロを返す
            if (lastDate < today)
            {
                // Reached when expiry was two or more days ago; expiry exactly yesterday makes
                // lastDate equal today and falls through to a zero span, so both paths give 0 and
                // the result is never negative.
                DebugLog.Write()(ExpiredDayValue);
                return ExpiredDayValue;
            }

            TimeSpan ts = lastDate - today;
            // Both dates are midnights, so TotalDays is already whole and Ceiling leaves it
            // unchanged.
            int days = (int)Math.Ceiling(ts.TotalDays);
            DebugLog.Write()(days);
            return days;
        }

        /// <summary>
        /// ライセンスキー情報を読み込みます。
        /// </summary>
        /// <param name="licenceKey">ライセンスキー情報</param>
        /// <returns>ライセンス情報</returns>
        public LicenceData GetLicenceData(LicenceKey licenceKey)
        {
            DebugLog.Write()(licenceKey);

            // A null row raises PrintAdminArgumentException naming the parameter instead of being
            // decoded.
            if (licenceKey == null)
            {
                PrintAdminArgumentException e = new PrintAdminArgumentException("licenceKey");
                DebugLog.Write()(e);
                throw e;
            }

            // Decoding is left to LicenceEncoding, and its result is returned as it is; other
            // members of this class treat a null result as an unreadable key.
            LicenceData data = LicenceEncoding.GetLicenceData(licenceKey);
            DebugLog.Write()(data);

            return data;
        }

        /// <summary>
        /// ライセンス違反情報(SN無し)を更新します。
        /// </summary>
        public void UpdateLicensViolations()
        {
            // Puts the row into the state IsLicensViolations detects: the cleared key makes
            // CurrentLicence fall back to the trial licence, and IsNotifyExpired stops
            // WriteAndNotifySystemLog from mailing again. With no row, nothing is written.
            using (LicenceDbContext dbContext = LicenceDbContext.CreateDbContext())
            {
                // ライセンスキー情報テーブルから、データを取得
                LicenceKey licenceKey = dbContext.LicenceKeys.FirstOrDefault();
                if (licenceKey == null)
                {
                    return;
                }

                // ライセンスキー情報テーブルに登録されているライセンスキーをクリアし、
                // 期限切れ通知メールを送信済みの状態にする。
                licenceKey.Key = null;
                licenceKey.IsActive = false;
                licenceKey.IsNotifyExpired = true;
                dbContext.LicenceKeys.AddOrUpdate(licenceKey);
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// ライセンスキー重複チェック
        /// </summary>
        /// <param name="licenceKey">ライセンスキー</param>
        /// <returns>true=重複あり、false＝重複なし</returns>
        public bool IsExistedLicence(string licenceKey)
        {
            DebugLog.Write()(licenceKey);
            // The duplicate check is left wholly to LicenceClient; UpdateLicence refuses any key
            // for which this returns true.
            bool exist = LicenceClient.ProbeSameLicence(licenceKey);
            DebugLog.Write()(exist);
            return exist;
        }

        /// <summary>
        /// ライセンスキーの有効性をシリアル番号を指定しないでチェックします。
        /// </summary>
        /// <param name="licenceKey">ライセンスキー</param>
        /// <returns>チェックに成功したかどうか。</returns>
        public bool IsValidateLicence(string licenceKey)
        {
            DebugLog.Write()(licenceKey);

            // ライセンスキーをデコード
            LicenceData licenceData = LicenceEncoding.GetLicenceData(new LicenceKey()
            {
                Key = licenceKey
            });

            // The key is decoded on its own, without a serial number; a key that cannot be decoded
            // fails here.
            if (licenceData == null)
            {
                // ライセンス情報は取得できなかった｡
                DebugLog.Write()(false);
                return false;
            }

            // The decoded serial number must contain LicenseHeader somewhere, not necessarily at
            // the start.
            if (!licenceData.SerialNumber.Contains(LicenseHeader))
            {
                DebugLog.Write()(false);
                return false;
            }

            // The serial number taken from the decoded key itself is passed with the key to the
            // private overload, which compares it with the current licence.
            bool ret = IsValidateLicence(licenceData.SerialNumber, licenceKey);
            DebugLog.Write()(ret);
            return ret;
        }

        /// <summary>
        /// ライセンス有効期限切れかつメール未通知の場合、
        /// 期限切れ通知メールを送信する。
        /// 
        /// ライセンス有限期限前：有効
        /// ライセンス有効期限切れ件：試用版
        /// 無制限版：有効
        /// </summary>
        public void SendExpireNotifyMail()
        {
            DebugLog.Write()();
            // A fresh manager is used, so the count always comes from the database even when this
            // instance is in unit-test mode.
            LicenceManager licenceManager = new LicenceManager();

            int? countDownDays = licenceManager.CountDownDays;
            // Mail goes out only on days where the remaining count equals an entry of
            // expiredNotifyDays, 10 or 30; a count of 11 or 9, or a null count for a licence with
            // no end date, returns without sending.
            if (!countDownDays.HasValue || !expiredNotifyDays.Contains(countDownDays.Value))
            {
                DebugLog.Write()();
                return; // Not Send
            }

            bool sendMailFlag;
            using ( LicenceDbContext dbcontext = LicenceDbContext.CreateDbContext())
            {
                LicenceKey licence = dbcontext.LicenceKeys.FirstOrDefault();
                // Allows one reminder per calendar day: a row never mailed sends, one whose
                // SendMailTime falls on today does not, so several calls on the thirtieth-to-last
                // day send once.
                sendMailFlag = new Func<bool>(
                    () => {
                        if (!licence.SendMailTime.HasValue)
                        {
                            DebugLog.Write()(true);
                            return true;
                        }

                        return (!licence.SendMailTime.Value.Date.Equals(DateTime.Today));
                    })();

                if (!sendMailFlag)
                {
                    DebugLog.Write()();
                    return; // Not Send
                }
            }

            {
                string[] mailAddressList;
                // Recipients are the email addresses of every administrator returned by UserList.
                var userList = new UserList();

                // メールアドレス一覧の取得
                mailAddressList = userList
                    .GetUserList(roleType: RoleType.Administrator)
                    .Select(user => user.Email)
                    .ToArray();

                // メール送信
                try
                {
                    string subject = Resources.Resources.r_Licence_3;		// 　{0}ライセンスのお知らせ
                    subject = String.Format(subject, Resources.Resources.r_ProductName);

                    string body = Resources.Resources.r_mLicNGMsg1;		// ※ 	試用期限切れまで{0}日です。お早めに正しいライセンスキーを　　　　　　　　　　　　　　　　　ご登録ください。
                    // The remaining count fills the body's placeholder, formatted with the
                    // invariant culture.
                    body = String.Format(CultureInfo.InvariantCulture, body, countDownDays.Value);

                    var sendmail = new SendMail.SendMail();
                    sendmail.SendTextMail(mailAddressList, subject, body);
                    // SendMailTime is written in a new context only after SendTextMail returns; if
                    // sending fails it stays unchanged, so a later call that day can try again.
                    using (LicenceDbContext dbcontext = LicenceDbContext.CreateDbContext())
                    {
                        LicenceKey licence = dbcontext.LicenceKeys.FirstOrDefault();
                        licence.SendMailTime = DateTime.Now;
                        dbcontext.LicenceKeys.AddOrUpdate(licence);
                        dbcontext.SaveChanges();
                    }
                }
                catch (Exception e)
                {
                    // Any failure in building, sending or recording the mail is rethrown as
                    // PrintAdminMailSendException wrapping the original; a failure while reading
                    // the administrator list lies outside this block and propagates unwrapped.
                    PrintAdminMailSendException ex = new PrintAdminMailSendException(String.Empty, e);
                    DebugLog.Write()(ex);
                    throw ex;
                }

                DebugLog.Write()();
            }
            // メール送信終了
        }

        /// <summary>
        /// ライセンスを更新する。
        /// </summary>
        /// <param name="licenceKey">ライセンスキー</param>
        /// <returns>結果</returns>
        public bool UpdateLicence(string licenceKey)
        {
            DebugLog.Write()(licenceKey);

            // ライセンスキーをデコード
            LicenceData licenceData = LicenceEncoding.GetLicenceData(new LicenceKey()
            {
                Key = licenceKey
            });

            // A key that cannot be decoded returns false before any database write.
            if (licenceData == null)
            {
                // ライセンス情報は取得できなかった
                DebugLog.Write()(false);
                return false;
            }

            // The serial number decoded from the key goes with the raw key to the private
            // overload, which validates and saves both.
            bool ret = UpdateLicence(licenceData.SerialNumber, licenceKey);
            DebugLog.Write()(ret);
            return ret;
        }

        /// <summary>
        /// ライセンスログの出力と状態遷移時の管理者への通知を行います。
        /// </summary>
        /// <returns>通知を行った場合true</returns>
        public bool WriteAndNotifySystemLog()
        {
            DebugLog.Write()();

            using (LicenceDbContext dbContext = LicenceDbContext.CreateDbContext())
            {
                // ライセンスキー情報テーブルから、データを取得
                LicenceKey licenceKey = dbContext.LicenceKeys.FirstOrDefault();

                // Once the row is marked as notified nothing more is sent, so the expiry notice
                // goes out at most once until UpdateLicence clears the flag.
                if (licenceKey.IsNotifyExpired == true)
                {
                    // メール送信済みの場合はログ出力を行わない
                    DebugLog.Write()(false);
                    return false;
                }
            }

            // 残日数が1日以上か確認する。
            int? countDownDays = CountDownDays;
            // Continues only when the count is exactly 0, meaning the licence has run out; a null
            // count, for a licence with no end date, and any positive count return false.
            if (countDownDays == null || countDownDays > 0)
            {
                DebugLog.Write()(false);
                return false;
            }

            // 管理者のメールリスト取得
            string[] mailAddressList;
            var userList = new UserList();
            mailAddressList = userList.GetUserList(roleType: RoleType.Administrator)
                .Select(user => user.Email)
                .ToArray();

            try
            {
                // メールを送信し、SendMailTimeを更新する。
                string subject = Resources.Resources.r_Licence_3;		//　{0}ライセンスのお知らせ
                subject = String.Format(subject, Resources.Resources.r_ProductName);

                string body = Resources.Resources.r_mLicNGMsg2;		//「{0}」は製品ご利用の際にはライセンスキーの登録が必要です。 この時点では評価版でのご利用となります。 正しいライセンスキーのご登録をお願いいたします。
                // Unlike the reminder, this body takes the product name rather than a day count.
                body = String.Format(body, Resources.Resources.r_ProductName);

                var sendmail = new SendMail.SendMail();
                sendmail.SendTextMail(mailAddressList, subject, body);

                // IsNotifyExpired and SendMailTime are set only after a successful send; if
                // sending throws, the row stays unchanged and the next call retries.
                using (LicenceDbContext dbcontext = LicenceDbContext.CreateDbContext())
                {
                    LicenceKey licence = dbcontext.LicenceKeys.FirstOrDefault();
                    licence.IsNotifyExpired = true;
                    licence.SendMailTime = DateTime.Now;
                    dbcontext.LicenceKeys.AddOrUpdate(licence);
                    dbcontext.SaveChanges();
                }
            }
            catch (Exception)
            {
                // メール送信に失敗した場合でも、
                // このメソッドで例外を発生させない。
            }

            // True is returned whenever a send was attempted, including when the mail or the save
            // failed and the exception was swallowed.
            DebugLog.Write()(true);
            return true;
        }

        /// <summary>
        /// 現在のライセンスキー情報を返却します。
        /// </summary>
        /// <returns>ライセンスキー</returns>
        public LicenceKey GetCurrentLicenceKey()
        {
            DebugLog.Write()();

            // Returns the first row as it was loaded before its context is disposed; the result is
            // null when the table has no rows.
            using (LicenceDbContext dbcontext = LicenceDbContext.CreateDbContext())
            {
                // ライセンスキー情報テーブルから、データを取得
                LicenceKey licenceKey = dbcontext.LicenceKeys.FirstOrDefault();

                DebugLog.Write()(licenceKey);
                return licenceKey;
            }
        }

        #endregion

        #region プライベートなメソッド

        /// <summary>
        /// 残り日数を計算する。
        /// </summary>
        /// <param name="licenceData">ライセンス情報</param>
        /// <param name="expiredFlagCheck">メール通知したかチェックするか</param>
        /// <returns>残り日数</returns>
        private int? CalcCountDownDays(LicenceData licenceData, bool expiredFlagCheck = true)
        {
            DebugLog.Write()(licenceData);
            // PeriodType chooses the end date: None means no end and gives null, ExpiredDate uses
            // the fixed PeriodDate from the key, and ExpiredTime counts from the stored row's
            // SetupTime.
            switch (licenceData.PeriodType)
            {
                case PeriodType.None:
                    return null;

                case PeriodType.ExpiredDate:
                    return CalcCountDownDays(licenceData.PeriodDate.Value);

                case PeriodType.ExpiredTime:
                    using (LicenceDbContext dbcontext = LicenceDbContext.CreateDbContext())
                    {
                        LicenceKey licenceKey = dbcontext.LicenceKeys.FirstOrDefault();

                        // A setup-relative licence needs the stored row for its SetupTime, so a
                        // missing row raises PrintAdminInvalidOperationException.
                        if (licenceKey == null)
                        {
                            PrintAdminInvalidOperationException e = new PrintAdminInvalidOperationException();
                            DebugLog.Write()(e);
                            throw e;
                        }

                        // With the check on, two states force 0 before any date arithmetic: the
                        // expiry notice has already been sent, or SetupTime lies after today.
                        if (expiredFlagCheck)
                        {
                            // 期限切れフラグを確認する
                            if (licenceKey.IsNotifyExpired)
                            {
                                DebugLog.Write()(0);
                                return 0;
                            }

                            // ライセンス登録日が当日よりも先になっていたら0を返す。※未来日指定の時対策
                            if (licenceKey.SetupTime.Date > DateTime.Today)
                            {
                                DebugLog.Write()(0);
                                return 0;
                            }
                        }
                        
                        DateTime ExpiredDate;
                        switch (licenceData.PeriodUnit)
                        {
                            // A one-year period set up on 1 April gives an ExpiredDate of 31 March
                            // the following year.
                            case PeriodUnit.Year:
                                // The last valid day is one day before the period ends, because
                                // the static overload adds a day back. With SetupTime on 1 March
                                // and a Day period of 30, ExpiredDate is 30 March and 30 days
                                // remain on the setup day.
                                ExpiredDate = licenceKey.SetupTime.AddYears(licenceData.PeriodValue).AddDays(-1);
                                break;

                            case PeriodUnit.Month:
                                // A setup on 31 January with a value of 1 gives the last day of
                                // February through AddMonths, and ExpiredDate is the day before
                                // that.
                                ExpiredDate = licenceKey.SetupTime.AddMonths(licenceData.PeriodValue).AddDays(-1);
                                break;

                            case PeriodUnit.Day:
                                ExpiredDate = licenceKey.SetupTime.AddDays(licenceData.PeriodValue - 1);
                                break;

                            default:
                                // A PeriodUnit outside Year, Month and Day raises
                                // PrintAdminException.
                                PrintAdminException e = new PrintAdminException();
                                DebugLog.Write()(e);
                                throw e;
                        }

                        // SetupTime keeps its time of day through these additions; the static
                        // overload drops it after adding one day.
                        int result = CalcCountDownDays(ExpiredDate);

                        DebugLog.Write()(result);
                        return result;
                    }

                default:
                    // A PeriodType outside the three handled ones raises PrintAdminException.
                    PrintAdminException ex = new PrintAdminException();
                    DebugLog.Write()(ex);
                    throw ex;
            }
        }

        /// <summary>
        /// ライセンスの有効性をチェックします。
        /// </summary>
        /// <param name="serialNumber">シリアル番号</param>
        /// <param name="licenceKey">ライセンスキー</param>
        /// <returns>チェックに成功したかどうか。</returns>
        private bool IsValidateLicence(string serialNumber, string licenceKey)
        {
            DebugLog.Write()(serialNumber, licenceKey);

            // 現在のライセンスキー情報をチェック
            LicenceData currentLicence = CurrentLicence;

            // The current licence sets the rules: from a trial licence, including a row with no
            // key, any key that reached this point is accepted without further checks.
            if (!currentLicence.Trial)
            {
                // Otherwise the candidate is decoded with its serial number; for a setup-relative
                // candidate the count uses the stored row's SetupTime and notified flag, not
                // values from the candidate.
                LicenceData verifyLicence = LicenceEncoding.GetLicenceData(new LicenceKey()
                {
                    SerialNumber = serialNumber,
                    Key = licenceKey
                });

                int? licenceCountDown = CalcCountDownDays(verifyLicence);
                // A count of 0 means the candidate has run out; a null count, for a candidate with
                // no end date, passes.
                if (licenceCountDown != null && licenceCountDown == ExpiredDayValue)
                {
                    // 有効期限切れ
                    DebugLog.Write()(false);
                    return false;
                }

                // ライセンスキーが変更されていない
                if (licenceKey.Equals(GetCurrentLicenceKey().Key))
                {
                    // Re-entering the key already stored is rejected, so a non-trial licence can
                    // only be replaced by a different key.
                    DebugLog.Write()(false);
                    return false;
                }
            }
            // 試用版や期限切れからライセンスキーを更新しようとしていると考えられるので、
            // ライセンスキーの有効性は問題ないと判断する。

            // 結果
            DebugLog.Write()(true);
            return true;
        }

        /// <summary>
        /// ライセンスを更新します。
        /// </summary>
        /// <param name="serialNumber">シリアル番号</param>
        /// <param name="licenceKey">ライセンスキー</param>
        /// <returns>結果</returns>
        private bool UpdateLicence(string serialNumber, string licenceKey)
        {
            DebugLog.Write()(serialNumber, licenceKey);
            // The static licenceLock serialises updates across all instances in the process, so
            // the validation, duplicate check and write of two registrations cannot interleave.
            lock (licenceLock)
            {
                try
                {
                    using (LicenceDbContext dbContext = LicenceDbContext.CreateDbContext())
                    {
                        // Validation and the duplicate check run before the row is read, and each
                        // opens its own contexts, so this context is used only for the write.
                        if (!IsValidateLicence(serialNumber, licenceKey) || IsExistedLicence(licenceKey))
                        {
                            // ライセンスの違法性、それか登録済みのライセンスがある
                            DebugLog.Write()(false);
                            return false;
                        }

                        // データの取得
                        LicenceKey key = dbContext.LicenceKeys.FirstOrDefault();

                        // 必要な項目を更新する。
                        key.SerialNumber = serialNumber;
                        // SetupTime is left as it was, so a setup-relative key counts from the
                        // earlier setup time.
                        key.Key = licenceKey;
                        key.IsActive = true; // 常に更新は有効にする
                        // Registration makes the row active and clears IsNotifyExpired and
                        // SendMailTime, so the reminder and expiry mails can fire again for the
                        // new key.
                        key.IsNotifyExpired = false; //ライセンス登録時は通知フラグは初期状態に戻す
                        key.SendMailTime = null; //ライセンス通知時間を戻す

                        // 更新を反映する
                        dbContext.LicenceKeys.AddOrUpdate(key);
                        dbContext.SaveChanges();
                    }

                    DebugLog.Write()(true);
                    return true;
                }
                catch (Exception)
                {
                    // Any exception from validation, the duplicate probe or the save is reported
                    // as false rather than thrown.
                    DebugLog.Write()(false);
                    return false;
                }
            }
        }

        /// <summary>
        /// ライセンスを更新のためのロックオブジェクト
        /// </summary>
        static object licenceLock = new object();
        #endregion
    }
}
