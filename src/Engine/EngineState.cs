/*
 * States of the proxy engine; Faulted follows a start that threw.
 */
namespace rpGUARD.Engine;

public enum EngineState { Stopped, Running, Faulted }
