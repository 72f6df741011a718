namespace Jalranor.BrowserTray;

// Resultatet af en motorstart: processen (hvis nogen), udfaldet og porten.
public sealed record EngineLaunch(EngineProcess? Engine, EngineStart Result, int Port);
