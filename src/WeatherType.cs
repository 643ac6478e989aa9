/*
 * Weather kinds from Clear to Thunderstorm, with Undefined last.
 */
using UnityEngine;

public enum WeatherType { Clear, Cloudy, Overcasted, Rain, Thunderstorm, Undefined };
