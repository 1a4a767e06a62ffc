/*
 * Turns alarm codes from a subscription callback into alarm texts in the configured language and
 * raises ScaleAlarmEvent with each text mapped to 1 (raised) or 0 (cleared). AlarmDataChange keeps
 * the raised codes in ActiveAlarms and reports only codes whose state flips. ChangeLanguage reads
 * the same set to resend every raised alarm under its current text. GetText reads the Language
 * entry of the configuration at call time, so that entry must be changed before ChangeLanguage is
 * called.
 */
using Common;
using Opc.Ua.Reference.Client.Device;
using System;
using System.Collections.Generic;

namespace ControllerLib.Business.Model
{
    /// <summary>
    /// 报警触发事件：报警文本 -> 1 报警 / 0 解除
    /// </summary>
    public delegate void ScaleAlarmEventHandler(Dictionary<string, int> dicAlarmInfo);

    /// <summary>
    /// 报警通知：报警代码按当前语言转换为报警文本
    /// </summary>
    public class AlarmNotify
    {
        private Dictionary<int, Dictionary<string, string>> AlarmLanguage;     //报警库 代码->语言->文本
        private Dictionary<string, string> systemConfig;                       //系统配置(Language)
        /// <summary>
        /// Each code appears at most once, because it is added only when absent. The list is also
        /// the lock shared by AlarmDataChange and ChangeLanguage.
        /// </summary>
        private List<int> ActiveAlarms = new List<int>();                      //当前报警代码

        public event ScaleAlarmEventHandler ScaleAlarmEvent;

        public AlarmNotify(Dictionary<int, Dictionary<string, string>> AlarmLanguage, Dictionary<string, string> systemConfig)
        {
            try
            {
                this.AlarmLanguage = AlarmLanguage;
                this.systemConfig = systemConfig;
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 报警订阅回调：ClientHandle 为报警代码，Value 为是否报警
        /// </summary>
        public void AlarmDataChange(Item[] values, object requestHandle)
        {
            try
            {
                foreach (Item item in values)
                {
                    // Items whose ResultID is false are skipped, and that code's tracked state
                    // stays as it was.
                    if (!item.ResultID) continue;
                    int code = item.ClientHandle;
                    // Convert.ToBoolean throws on a value it cannot convert; the catch below then
                    // ends the loop, so later items in the same batch are not handled.
                    bool active = Convert.ToBoolean(item.Value);
                    lock (ActiveAlarms)
                    {
                        // 状态未变化不触发
                        if (ActiveAlarms.Contains(code) == active) continue;
                        if (active) ActiveAlarms.Add(code);
                        else ActiveAlarms.Remove(code);
                    }
                    // Raised outside the lock, with one single-entry dictionary per changed item.
                    // For example, code 12 turning true with no text found gives {"12": 1}.
                    ScaleAlarmEvent?.Invoke(new Dictionary<string, int>() { { GetText(code), active ? 1 : 0 } });
                }
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        /// <summary>
        /// 切换语言后重新发送当前所有报警
        /// </summary>
        public void ChangeLanguage()
        {
            try
            {
                Dictionary<string, int> dicAlarmInfo = new Dictionary<string, int>();
                lock (ActiveAlarms)
                {
                    // Keyed by text, so two raised codes that resolve to the same text collapse
                    // into one entry. Nothing is sent while no alarm is raised.
                    foreach (int code in ActiveAlarms) dicAlarmInfo[GetText(code)] = 1;
                }
                if (dicAlarmInfo.Count > 0) ScaleAlarmEvent?.Invoke(dicAlarmInfo);
            }
            catch (Exception ex)
            {
                Log.GetIns().WriteErrorLog(ex, Log.LogType.Error);
            }
        }

        // 报警文本，代码或语言未知时为代码本身
        private string GetText(int code)
        {
            Dictionary<string, string> texts;
            string language, text;
            if (AlarmLanguage != null && AlarmLanguage.TryGetValue(code, out texts) && texts != null
                && systemConfig.TryGetValue("Language", out language) && language != null
                && texts.TryGetValue(language, out text))
            {
                return text;
            }
            // Any missing link (no table, unknown code, null text map, no Language entry, or no
            // text for that language) falls back to the code's decimal digits.
            return code.ToString();
        }
    }
}
