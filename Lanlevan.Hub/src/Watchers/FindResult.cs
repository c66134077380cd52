/*
 * Carries one immutable match outcome; equality compares all five fields by value.
 */
namespace Lanlevan.Hub.Watchers;

readonly record struct FindResult(double Score, int X, int Y, int Width, int Height);
