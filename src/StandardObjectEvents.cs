/*
 * Serializable UnityEvent types for deaths, which carry an object and a player, and for float
 * health changes.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

[Serializable] public class DieEvent : UnityEvent<StandardObject, Player> { }
[Serializable] public class HealthEvent : UnityEvent<float> { }
