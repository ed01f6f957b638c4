// Stand-in for Prism.Regions (Prism is not served): navigation parameters, context and result,
// and the region manager contract that the settings classes navigate through.
using System;

namespace Prism.Regions
{
    public class NavigationParameters : Prism.Common.ParametersBase
    {
    }

    public class NavigationContext
    {
        /// <summary>
        /// Query parts of the Uri are not added to Parameters in this stub, unlike Prism.
        /// </summary>
        public NavigationContext(Uri uri, NavigationParameters parameters)
        {
            Uri = uri;
            Parameters = parameters ?? new NavigationParameters();
        }

        public Uri Uri { get; }

        public NavigationParameters Parameters { get; }
    }

    public class NavigationResult
    {
        public NavigationResult(NavigationContext context, bool? result, Exception error = null)
        {
            Context = context;
            Result = result;
            Error = error;
        }

        public NavigationContext Context { get; }

        public bool? Result { get; }

        public Exception Error { get; }
    }

    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);

        bool IsNavigationTarget(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);
    }

    public interface IRegionManager
    {
        void RequestNavigate(string regionName, string target, Action<NavigationResult> navigationCallback, NavigationParameters navigationParameters);

        void RequestNavigate(string regionName, string target, NavigationParameters navigationParameters);

        void RequestNavigate(string regionName, string target);
    }
}
