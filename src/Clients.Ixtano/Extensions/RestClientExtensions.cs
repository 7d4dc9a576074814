/*
 * Wraps RestSharp calls with timing and structured Serilog logging, with retries through Polly and
 * response caching through LazyCache. Execute runs a request, turns a thrown exception into a
 * response carrying ErrorException, and logs the outcome with its elapsed time. SafeExecute
 * repeats Execute under a Polly wait-and-retry policy while the result looks failed. CachedExecute
 * stores the response in the app cache and evicts it when unsuccessful, so a failure is returned
 * once but not served again. ExecuteToLog swallows its own errors, so logging never changes a
 * call's result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Polly;
using RestSharp;
using Serilog;
using LazyCache;

namespace Clients.Ixtano.Extensions
{
    public static class RestClientExtensions
    {
        /// <summary>
        /// Level choice: a null response logs an error with the path only; an exception or
        /// unsuccessful status logs an error, shortened for timeouts; otherwise it logs information
        /// with the full snapshots.
        /// </summary>
        private static void ExecuteToLog(RestClient client, RestRequest request, RestResponse response, ILogger logger, Stopwatch stopwatch)
        {
            try
            {
                // ToDictionary throws on duplicate parameter names, which lands in the catch
                // below; RequestBody holds the first body parameter's value, or null if there is
                // none.
                var req = new
                {
                    request.Resource,
                    GetOrPost = request.Parameters?.Where(i => i.Type == ParameterType.GetOrPost).ToDictionary(item => item.Name, item => item.Value),
                    QueryString = request.Parameters?.Where(i => i.Type == ParameterType.QueryString).ToDictionary(item => item.Name, item => item.Value),
                    RequestBody = request.Parameters?.Where(i => i.Type == ParameterType.RequestBody).ToDictionary(item => item.Name, item => item.Value).FirstOrDefault().Value,
                };
                
                var res = new
                {
                    stopwatch.Elapsed,
                    response?.StatusCode,
                    response?.Content,
                    response?.ErrorMessage,
                    response?.ResponseUri
                };

                if (response == null)
                {
                    logger?.Error("{Method} {AbsolutePath} failed.", request.Method, client.BuildUri(request).AbsolutePath);
                } else if (response.ErrorException != null || !response.IsSuccessful)
                {
                    // A timeout surfaces as TaskCanceledException, logged without request and
                    // response bodies.
                    if (response.ErrorException?.GetType() == typeof(TaskCanceledException))
                    {
                        logger.Error("{Method} {AbsolutePath} failed: Response timed out.", request.Method, client.BuildUri(request).AbsolutePath);
                    }
                    else
                    {
                        logger.Error(response.ErrorException, "{Method} {AbsolutePath} failed.\n{@Request}\n{@Response}", request.Method, client.BuildUri(request).AbsolutePath, req, res);
                    }
                }
                else
                {
                    // ErrorException is always null here, since the branch above takes every
                    // non-null case.
                    logger?.Information(response.ErrorException, "{Method} {AbsolutePath}\n{@Request}\n{@Response}", request.Method, client.BuildUri(request).AbsolutePath, req, res);
                }
            }
            catch (Exception ex)
            {
                // Logging failures are logged and dropped so they never replace the request's
                // result.
                logger?.Error(ex, ex.Message);
            }
        }

        public static RestResponse<T> Execute<T>(this RestClient client, RestRequest request, ILogger logger)
        {
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }
            
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            
            // Assigning inside each return lets the finally block log exactly the response handed
            // back.
            RestResponse<T> response = null;

            var stopwatch = Stopwatch.StartNew();
            
            try
            {
                // This calls RestSharp's own two-argument Execute<T>, not this overload.
                return response = client.Execute<T>(request);
            }
            catch (Exception ex)
            {
                // The synthetic response has StatusCode 0, which the SafeExecute policies treat as
                // a failure.
                return response = new RestResponse<T>()
                {
                    ErrorException = ex,
                    ErrorMessage = ex.Message,
                };
            }
            finally
            {
                stopwatch.Stop();
                ExecuteToLog(client, request, response, logger, stopwatch);
            }
        }
        
        public static RestResponse Execute(this RestClient client, RestRequest request, ILogger logger)
        {
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }
            
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            
            RestResponse response = null;

            var stopwatch = Stopwatch.StartNew();
            
            try
            {
                // A default token is passed, so this call cannot be cancelled.
                return response = client.Execute(request, new System.Threading.CancellationToken());
            }
            catch (Exception ex)
            {
                return response = new RestResponse()
                {
                    ErrorException = ex,
                    ErrorMessage = ex.Message,
                };
            }
            finally
            {
                stopwatch.Stop();
                ExecuteToLog(client, request, response, logger, stopwatch);
            }
        }
        
        public static RestResponse<T> SafeExecute<T>(this RestClient client, RestRequest request, ILogger logger, int retryCount = 5, int sleepSeconds = 1) 
            where T : class
        {
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            // Retries when StatusCode is 0 or an exception is recorded; with the defaults that
            // means up to 6 attempts and about 5 seconds of waiting in all.
            var policy =  Policy.HandleResult<RestResponse<T>>(item => item.StatusCode == 0)
                .OrResult(item => item.ErrorException != null)
                .WaitAndRetry(retryCount, item => TimeSpan.FromSeconds(sleepSeconds), (restResponse, timeSpan, retryNumber, context) =>
                {
                    logger.Information("Request failed. HttpStatusCode={StatusCode}. Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}. Uri={ResponseUri}; RequestResponse={Content}",
                            restResponse.Result.StatusCode, timeSpan, retryNumber, restResponse.Result.ResponseUri, restResponse.Result.Content);
                });

            // If the last retry still fails, that failed response is returned; no exception is
            // thrown.
            var result = policy.Execute(() =>
            {
                return client.Execute<T>(request, logger);
            });

            return result;
        }
        
        public static RestResponse SafeExecute(this RestClient client, RestRequest request, ILogger logger, int retryCount = 5, int sleepSeconds = 1)
        {
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            // Unlike the generic version, only StatusCode 0 triggers a retry, and exceptions
            // caught by Execute already produce that.
            var policy =  Policy.HandleResult<RestResponse>(item => item.StatusCode == 0)
                .WaitAndRetry(retryCount, item => TimeSpan.FromSeconds(sleepSeconds), (restResponse, timeSpan, retryNumber, context) =>
                {
                    logger.Information("Request failed. HttpStatusCode={StatusCode}. Waiting {TimeSpan} before retrying. Attempt number {RetryNumber}. Uri={ResponseUri}; RequestResponse={Content}",
                        restResponse.Result.StatusCode, timeSpan, retryNumber, restResponse.Result.ResponseUri, restResponse.Result.Content);
                });

            var result = policy.Execute(() =>
            {
                return client.Execute(request, logger);
            });

            return result;
        }

        public static RestResponse<T> CachedExecute<T>(this RestClient client, RestRequest request, ILogger logger, IAppCache appCache,
            string key = null, TimeSpan? expires = null) 
            where T : class
        {
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            // Without a key, the cache key joins the resource with the sum of the parameter
            // values' hash codes, so parameter order does not change it.
            var configKey = key ?? $"{request.Resource}-{request.Parameters?.Sum(item => (long) item.Value.GetHashCode())}";

            RestResponse<T> response = null;
            
            if (!expires.HasValue)
            {
                // A null logger selects RestSharp's own Execute<T>, so the call goes unlogged;
                // with no expiry given, LazyCache's default expiration applies.
                response = appCache.GetOrAdd(configKey, () => logger != null 
                    ? client.Execute<T>(request, logger)
                    : client.Execute<T>(request));
            }
            else
            {
                // The entry expires at an absolute time: a one-day span adds 86400 seconds to now.
                response = appCache.GetOrAdd(configKey, () => logger != null 
                        ? client.Execute<T>(request, logger)
                        : client.Execute<T>(request), 
                    DateTimeOffset.Now.AddSeconds(expires.Value.TotalSeconds));    
            }

            // The failed response is still returned, but evicted, so the next call executes the
            // request again.
            if (!response.IsSuccessful)
            {
                appCache.Remove(configKey);
            }

            return response;
        }
    }
}
