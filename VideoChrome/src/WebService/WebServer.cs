using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Owin.Hosting;
using Nancy;
using Owin;

namespace VideoChrome.WebService
{
    /// <summary>
    /// Hosts the Nancy modules (AssetsController) on OWIN's HttpListener at the given address.
    /// </summary>
    public class WebServer
    {
        private IDisposable _host;

        public void Start(string address)
        {
            _host = WebApp.Start(address, app => app.UseNancy(options => options.Bootstrapper = new Bootstrapper()));
        }

        public void Stop()
        {
            _host?.Dispose();
        }

        /// <summary>
        /// Leaves this assembly out of the container's auto-registration, which would load every type
        /// in it, the window's too: where WPF is missing (Mono) they can't be loaded.
        /// </summary>
        private class Bootstrapper : DefaultNancyBootstrapper
        {
            protected override IEnumerable<Func<Assembly, bool>> AutoRegisterIgnoredAssemblies
            {
                get { return base.AutoRegisterIgnoredAssemblies.Concat(new Func<Assembly, bool>[] { x => x == GetType().Assembly }); }
            }
        }
    }
}
