// Windows 의 판 물음 자리에 선다(System.OperatingSystem, RadioPace 가 부르는 멤버만). stubs/ 가 대신하는 Windows 는
// 에이전트가 겨냥한 Windows 11(10.0.22631)이고, 그 Windows 11 호출(BluetoothLEDevice 의 연결 간격)도 라디오 자리에 있다.
// 그래서 그 Windows 로서 답한다. Mono 에서 진짜 물음은 리눅스를 묻고 늘 거짓이다.
static class OperatingSystem
{
    static readonly Version Windows = new(10, 0, 22631, 0);

    public static bool IsWindowsVersionAtLeast(int major, int minor = 0, int build = 0, int revision = 0) =>
        Windows >= new Version(major, minor, build, revision);
}
