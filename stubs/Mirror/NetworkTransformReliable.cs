// Stands in for Mirror's NetworkTransformReliable: NetworkTransformBase over the reliable channel.
namespace Mirror
{
    public class NetworkTransformReliable : NetworkTransformBase
    {
        // Send intervals counted since the state was last due; due when it reaches sendIntervalMultiplier.
        [System.NonSerialized] uint sendIntervalCounter;
        [System.NonSerialized] double lastSendIntervalTime;

        internal override bool SendIntervalElapsed()
        {
            double now = NetworkTime.localTime;
            if (now - lastSendIntervalTime < NetworkServer.sendInterval) return false;
            lastSendIntervalTime = now;
            if (sendIntervalCounter >= sendIntervalMultiplier) sendIntervalCounter = 0;
            sendIntervalCounter++;
            return sendIntervalCounter == sendIntervalMultiplier;
        }
    }
}
