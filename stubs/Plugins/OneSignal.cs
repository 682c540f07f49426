// Stand-in for the OneSignal push plug-in (1.x API): hands out a stable id and push token per device and app, delivers no notifications; not the vendor's plug-in.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

public static class OneSignal {
	public delegate void NotificationReceived(string message, Dictionary<string, object> additionalData, bool isActive);
	public delegate void IdsAvailable(string playerID, string pushToken);
	static string appId;

	public static void Init(string appId, string googleProjectNumber, NotificationReceived notificationReceived) { OneSignal.appId = appId; }

	public static void GetIdsAvailable(IdsAvailable callback) {
		byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(SystemInfo.deviceUniqueIdentifier + appId));
		callback(new Guid(hash).ToString(), Convert.ToHexString(SHA256.HashData(hash)).ToLowerInvariant());
	}
}
