using System;
using Rest.HttpClientExtensions;
using Xunit;

namespace Braroro.Elvovia.Tests
{
    public class HttpClientProviderTests
    {
        [Fact]
        public void GetOrAdd_KeepsOneClientPerTag()
        {
            var calls = 0;
            HttpClientProviderOptions Options(string tag)
            {
                calls++;
                return new HttpClientProviderOptions(tag, new Uri($"http://127.0.0.1/{tag}/"));
            }

            var first = HttpClientProvider.Instance.GetOrAdd("tests-a", Options);

            Assert.Same(first, HttpClientProvider.Instance.GetOrAdd("tests-a", Options));
            Assert.NotSame(first, HttpClientProvider.Instance.GetOrAdd("tests-b", Options));
            Assert.Equal(2, calls);
            Assert.Equal(new Uri("http://127.0.0.1/tests-a/"), first.BaseAddress);
            Assert.Equal(TimeSpan.FromSeconds(30), first.Timeout);
        }
    }
}
