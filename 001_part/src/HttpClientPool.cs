/*
 * Hands out a fixed set of HttpClient instances: the semaphore counts free clients, so
 * GetHttpClientAsync waits while all poolSize are taken, and ReleaseHttpClient pushes one back and
 * frees a slot. Each Get must be paired with one Release; DisposePool disposes the clients
 * currently in the stack and the semaphore.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// HttpClientPool
/// </summary>
public class HttpClientPool
{
    private SemaphoreSlim semaphoreSlim;
    private ConcurrentStack<HttpClient> httpClientStack;

    public HttpClientPool(int poolSize)
    {
        semaphoreSlim = new SemaphoreSlim(poolSize, poolSize);
        httpClientStack = new ConcurrentStack<HttpClient>();
        for (int i = 0; i < poolSize; i++)
        {
            httpClientStack.Push(new HttpClient());
        }
    }

    public async Task<HttpClient> GetHttpClientAsync()
    {
        await semaphoreSlim.WaitAsync();
        httpClientStack.TryPop(out var httpClient);
        return httpClient;
    }

    public void ReleaseHttpClient(HttpClient httpClient)
    {
        httpClientStack.Push(httpClient);
        semaphoreSlim.Release();
    }

    public void DisposePool()
    {
        while (httpClientStack.TryPop(out var httpClient))
        {
            httpClient?.Dispose();
        }
        semaphoreSlim.Dispose();
    }
}
