/*
 * An IOException subtype; FetchRelease throws it with a Lang.T message.
 */
using System;
using System.IO;

namespace Match3D.RebornLauncher
{
    sealed class Shown : IOException { internal Shown(string message, Exception inner = null) : base(message, inner) { } }
}
