/// <summary>
/// Immutable record holding a host, port, token, the strings Ui and Agent, and an integer MinApp.
/// </summary>
record ClipboardChannel(string Host, int Port, string Token, string Ui, string Agent, int MinApp);
