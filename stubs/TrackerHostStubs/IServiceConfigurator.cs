// Stand-in for the tracker host's plugin API: the host calls this on each plugin it loads.
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime;

public interface IServiceConfigurator
{
    void ConfigureServices(IServiceCollection services);
}
