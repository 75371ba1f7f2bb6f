// Stand-in for the calibration library's measurements over several settings
// (Agilent.CalTest.Common.CommonTypes): each reads its measurement at other values of a setting,
// through a rule it is given, and puts the setting back.
namespace Agilent.CalTest.Common.CommonTypes
{
    /// <summary>The rule of a SettingDeltaMeas: the change of the measurement when the setting drops by the delta.</summary>
    public delegate double SettingDeltaMeasDelegate(Meas meas, Setting setting, double settingDelta);

    /// <summary>The rule of an AlcModLinDeltaMeas: how far the measurement at the mid setting lies off the line through the low and high ones.</summary>
    public delegate double AlcModLinDeltaMeasDelegate(Meas meas, Setting setting, double settingLo, double settingMid, double settingHi);

    /// <summary>A measurement taken at the setting's present value and at that value less SettingDelta.</summary>
    public class SettingDeltaMeas : Meas
    {
        private readonly Meas mMeas;
        private readonly Setting mSetting;
        private readonly SettingDeltaMeasDelegate mRule;

        public SettingDeltaMeas(string name, Meas meas, Setting setting, SettingDeltaMeasDelegate rule, double initialValue, double settingDelta)
            : base(name, initialValue)
        {
            mMeas = meas;
            mSetting = setting;
            mRule = rule;
            SettingDelta = settingDelta;
        }

        public double SettingDelta { get; set; }

        public override double MakeMeas()
        {
            MeasValue = mRule(mMeas, mSetting, SettingDelta);
            return MeasValue;
        }
    }

    /// <summary>A measurement taken with the setting at SettingLo, SettingMid and SettingHi.</summary>
    public class AlcModLinDeltaMeas : Meas
    {
        private readonly Meas mMeas;
        private readonly Setting mSetting;
        private readonly AlcModLinDeltaMeasDelegate mRule;

        public AlcModLinDeltaMeas(Meas meas, string name, AlcModLinDeltaMeasDelegate rule, double initialValue, Setting setting,
            double settingLo, double settingMid, double settingHi)
            : base(name, initialValue)
        {
            mMeas = meas;
            mSetting = setting;
            mRule = rule;
            SettingLo = settingLo;
            SettingMid = settingMid;
            SettingHi = settingHi;
        }

        public double SettingLo { get; set; }

        public double SettingMid { get; set; }

        public double SettingHi { get; set; }

        public override double MakeMeas()
        {
            MeasValue = mRule(mMeas, mSetting, SettingLo, SettingMid, SettingHi);
            return MeasValue;
        }
    }
}
