// Windows.System.Power 자리에 선다: 이 기계에는 배터리 절약 모드가 없으니 늘 Off 다.
namespace Windows.System.Power
{
    public enum EnergySaverStatus { Disabled = 0, Off = 1, On = 2 }

    public static class PowerManager
    {
        public static EnergySaverStatus EnergySaverStatus => EnergySaverStatus.Off;
    }
}
