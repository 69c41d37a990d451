/*
 * Serializable UnityEvent passing a Pump event code with its BitPacker payload.
 */
using UnityEngine;
using UnityEngine.Events;
using ZionBandwidthOptimizer.BitPacking;

[System.Serializable]
public class PumpEvent : UnityEvent<Pump.Events, BitPacker>
{

}
