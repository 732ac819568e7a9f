/*
 * Immutable record of device, kind, width, height and IP, with StaleMap, Pair and Beacons
 * defaulting to false, false and 1.
 */
using System.Text.Json;

record PairingHello(string Device, string Kind, int Width, int Height, string Ip, bool StaleMap = false, bool Pair = false, int Beacons = 1);
