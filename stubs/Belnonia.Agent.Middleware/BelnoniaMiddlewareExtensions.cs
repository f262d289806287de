// Stand-in for Belnonia.Agent.Middleware, another part of the product that is not in this repository.
// AspNetCoreWrapper.Builder_UseMvc loads this assembly by name and calls UseBelnoniaMiddleware(app); this stand-in
// adds a middleware that traces each request through the agent's own hosting calls.
using System.Threading.Tasks;
using Belnonia.Agent.Wrappers.Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;

namespace Belnonia.Agent.Middleware
{
    public static class BelnoniaMiddlewareExtensions
    {
        private const string ClassName = "Belnonia.Agent.Middleware.BelnoniaMiddleware";

        public static IApplicationBuilder UseBelnoniaMiddleware(this IApplicationBuilder app)
        {
            return app.Use(async (context, next) =>
            {
                AspNetCoreWrapper.HostingApplication_ProcessRequestAsync_Begin(ClassName, "Invoke");
                Task rest = next();
                AspNetCoreWrapper.HostingApplication_ProcessRequestAsync_End(ClassName, "Invoke", rest);
                await rest;
            });
        }
    }
}
