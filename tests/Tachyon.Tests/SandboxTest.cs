using System;
using Tachyon;

namespace Tachyon.Tests
{
    // The set-up the sandboxed test classes share: each test starts and ends on an empty sandbox
    // registry and a fresh store.
    public abstract class SandboxTest : IDisposable
    {
        protected SandboxTest() { Reset(); }

        public virtual void Dispose() { Reset(); }

        static void Reset()
        {
            Guard.Sandbox = true;
            Reg.WipeSandbox();
            Store.Reset();
        }
    }
}
