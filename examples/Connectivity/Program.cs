// Example host for Common.Net: asks InternetHelper whether this machine is online and prints the
// answer with the address it probed (InternetHelper.ProbeUrl, set by PRINEVIO_CONNECTIVITY_PROBE_URL).
using Common.Net;

bool online = InternetHelper.CheckForInternetConnection();
Console.WriteLine($"{(online ? "online" : "offline")} (probed {InternetHelper.ProbeUrl})");
return online ? 0 : 1;
