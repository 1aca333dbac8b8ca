// Stand-in for the Xamarin.Forms platform (the Android or iOS host), which sets
// Device.PlatformServices when the app starts Xamarin.Forms. The host is not rebuilt: only what the
// DependencyService calls, GetAssemblies, does real work; the rest is what the interface demands.
// A test or the example sets Device.PlatformServices = new PlatformServices() in the platform's place.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.StandIn
{
    public class PlatformServices : IPlatformServices
    {
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public bool IsInvokeRequired => throw new NotImplementedException();
        public OSAppTheme RequestedTheme => throw new NotImplementedException();
        public string RuntimePlatform => throw new NotImplementedException();
        public void BeginInvokeOnMainThread(Action action) => throw new NotImplementedException();
        public Ticker CreateTicker() => throw new NotImplementedException();
        public string GetHash(string input) => throw new NotImplementedException();
        public string GetMD5Hash(string input) => throw new NotImplementedException();
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => throw new NotImplementedException();
        public Color GetNamedColor(string name) => throw new NotImplementedException();
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotImplementedException();
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotImplementedException();
        public void OpenUriAction(Uri uri) => throw new NotImplementedException();
        public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotImplementedException();
        public void QuitApplication() => throw new NotImplementedException();
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => throw new NotImplementedException();
    }
}
