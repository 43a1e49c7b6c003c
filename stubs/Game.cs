// Stand-in for the game's own classes that the plug-in uses.
using System;
using UnityEngine;

/// <summary>Marks a setting class for the game's settings handler to find.</summary>
[AttributeUsage(AttributeTargets.Class)]
public class ContentWarningSettingAttribute : Attribute { }

public class SlidingDoor : MonoBehaviour { }
public class DivingBellDoor : MonoBehaviour { }
