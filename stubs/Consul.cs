// Stand-in for the Consul .NET client library (namespace Consul), written from this project's
// callers (ZALRAZO/Common/ConsulHelper.cs); only the members those callers use. It speaks
// Consul's HTTP API (/v1/kv, /v1/agent/service) over HttpClient with Newtonsoft.Json.
using Newtonsoft.Json;

using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Consul
{
    /// <summary>
    /// Consul客户端配置
    /// </summary>
    public class ConsulClientConfiguration
    {
        /// <summary>
        /// Consul agent的地址，默认 http://127.0.0.1:8500
        /// </summary>
        public Uri Address { get; set; } = new Uri("http://127.0.0.1:8500");
        /// <summary>
        /// 数据中心，非空时作为 dc 参数附加到KV请求上
        /// </summary>
        public string Datacenter { get; set; }
    }

    /// <summary>
    /// 读取请求的结果; 键不存在(404)时 Response 为 null
    /// </summary>
    public class QueryResult<T>
    {
        public HttpStatusCode StatusCode { get; set; }
        public T Response { get; set; }
    }

    /// <summary>
    /// 写入请求的结果
    /// </summary>
    public class WriteResult<T>
    {
        public HttpStatusCode StatusCode { get; set; }
        public T Response { get; set; }
    }

    /// <summary>
    /// KV存储中的一项; Value 在JSON中为base64, Newtonsoft 直接转为 byte[]
    /// </summary>
    public class KVPair
    {
        public KVPair(string key)
        {
            Key = key;
        }

        public string Key { get; set; }
        public byte[] Value { get; set; }
    }

    /// <summary>
    /// 服务健康检查(HTTP方式)
    /// </summary>
    public class AgentServiceCheck
    {
        public TimeSpan? Timeout { get; set; }
        public TimeSpan? DeregisterCriticalServiceAfter { get; set; }
        public string HTTP { get; set; }
        public TimeSpan? Interval { get; set; }
    }

    /// <summary>
    /// 服务注册信息
    /// </summary>
    public class AgentServiceRegistration
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
        public int Port { get; set; }
        public AgentServiceCheck Check { get; set; }
    }

    /// <summary>
    /// Consul HTTP API 客户端
    /// </summary>
    public class ConsulClient
    {
        private static readonly HttpClient Http = new HttpClient();

        public ConsulClient(Action<ConsulClientConfiguration> configure)
        {
            Config = new ConsulClientConfiguration();
            configure?.Invoke(Config);
            KV = new KV(this);
            Agent = new Agent(this);
        }

        internal ConsulClientConfiguration Config { get; }

        /// <summary>
        /// KV存储 (/v1/kv)
        /// </summary>
        public KV KV { get; }

        /// <summary>
        /// 本地agent (/v1/agent)
        /// </summary>
        public Agent Agent { get; }

        /// <summary>
        /// 发送请求; 404 以外的非2xx状态抛出异常
        /// </summary>
        internal async Task<(HttpStatusCode Status, string Body)> SendAsync(HttpMethod method, string path, string query, HttpContent content, bool withDatacenter)
        {
            var parts = new[] { query, withDatacenter && !string.IsNullOrWhiteSpace(Config.Datacenter) ? "dc=" + Uri.EscapeDataString(Config.Datacenter) : null }
                .Where(d => !string.IsNullOrEmpty(d));
            var builder = new UriBuilder(new Uri(Config.Address, path)) { Query = string.Join("&", parts) };
            using (var request = new HttpRequestMessage(method, builder.Uri) { Content = content })
            using (var response = await Http.SendAsync(request).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
                {
                    // Failures other than 404 raise HttpRequestException in this stub, where the
                    // Consul library raises its own ConsulRequestException.
                    throw new HttpRequestException($"Consul {method} {path} 返回 {(int)response.StatusCode}: {body}");
                }
                return (response.StatusCode, body);
            }
        }
    }

    /// <summary>
    /// KV存储操作
    /// </summary>
    public class KV
    {
        private readonly ConsulClient _Client;

        internal KV(ConsulClient client)
        {
            _Client = client;
        }

        /// <summary>
        /// GET /v1/kv/{key}; 不存在时 Response 为 null
        /// </summary>
        public async Task<QueryResult<KVPair>> Get(string key)
        {
            var (status, body) = await _Client.SendAsync(HttpMethod.Get, KeyPath(key), null, null, true).ConfigureAwait(false);
            var pairs = status == HttpStatusCode.NotFound ? null : JsonConvert.DeserializeObject<KVPair[]>(body);
            return new QueryResult<KVPair> { StatusCode = status, Response = pairs?.FirstOrDefault() };
        }

        /// <summary>
        /// GET /v1/kv/{prefix}?keys; 没有任何键时 Response 为 null
        /// </summary>
        public async Task<QueryResult<string[]>> Keys(string prefix)
        {
            var (status, body) = await _Client.SendAsync(HttpMethod.Get, KeyPath(prefix), "keys", null, true).ConfigureAwait(false);
            return new QueryResult<string[]> { StatusCode = status, Response = status == HttpStatusCode.NotFound ? null : JsonConvert.DeserializeObject<string[]>(body) };
        }

        /// <summary>
        /// GET /v1/kv/{prefix}?recurse; 没有任何键时 Response 为 null
        /// </summary>
        public async Task<QueryResult<KVPair[]>> List(string prefix)
        {
            var (status, body) = await _Client.SendAsync(HttpMethod.Get, KeyPath(prefix), "recurse", null, true).ConfigureAwait(false);
            return new QueryResult<KVPair[]> { StatusCode = status, Response = status == HttpStatusCode.NotFound ? null : JsonConvert.DeserializeObject<KVPair[]>(body) };
        }

        /// <summary>
        /// PUT /v1/kv/{key}, 请求体为原始的 Value; Response 是Consul返回的 true/false
        /// </summary>
        public async Task<WriteResult<bool>> Put(KVPair pair)
        {
            // The key goes out unchecked here, while the library's Put throws for an empty key or
            // one starting with '/'.
            var content = new ByteArrayContent(pair.Value ?? new byte[0]);
            var (status, body) = await _Client.SendAsync(HttpMethod.Put, KeyPath(pair.Key), null, content, true).ConfigureAwait(false);
            return new WriteResult<bool> { StatusCode = status, Response = status == HttpStatusCode.OK && bool.TryParse(body.Trim(), out bool ok) && ok };
        }

        /// <summary>
        /// DELETE /v1/kv/{key}; Response 是Consul返回的 true/false
        /// </summary>
        public async Task<WriteResult<bool>> Delete(string key)
        {
            var (status, body) = await _Client.SendAsync(HttpMethod.Delete, KeyPath(key), null, null, true).ConfigureAwait(false);
            return new WriteResult<bool> { StatusCode = status, Response = status == HttpStatusCode.OK && bool.TryParse(body.Trim(), out bool ok) && ok };
        }

        /// <summary>
        /// 键中的 / 保留为路径分隔, 其余字符逐段转义
        /// </summary>
        private static string KeyPath(string key)
        {
            return "/v1/kv/" + string.Join("/", (key ?? string.Empty).Split('/').Select(Uri.EscapeDataString));
        }
    }

    /// <summary>
    /// 本地agent的服务注册
    /// </summary>
    public class Agent
    {
        private readonly ConsulClient _Client;

        internal Agent(ConsulClient client)
        {
            _Client = client;
        }

        /// <summary>
        /// PUT /v1/agent/service/register, JSON体; 时间以Go duration字符串(如 "5s")发送
        /// </summary>
        public async Task<WriteResult<bool>> ServiceRegister(AgentServiceRegistration service)
        {
            var check = service.Check == null ? null : new
            {
                service.Check.HTTP,
                Interval = ToDuration(service.Check.Interval),
                Timeout = ToDuration(service.Check.Timeout),
                DeregisterCriticalServiceAfter = ToDuration(service.Check.DeregisterCriticalServiceAfter)
            };
            string json = JsonConvert.SerializeObject(new { service.ID, service.Name, service.Address, service.Port, Check = check },
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var (status, _) = await _Client.SendAsync(HttpMethod.Put, "/v1/agent/service/register", null, content, false).ConfigureAwait(false);
            return new WriteResult<bool> { StatusCode = status, Response = status == HttpStatusCode.OK };
        }

        /// <summary>
        /// PUT /v1/agent/service/deregister/{serviceId}
        /// </summary>
        public async Task<WriteResult<bool>> ServiceDeregister(string serviceId)
        {
            var (status, _) = await _Client.SendAsync(HttpMethod.Put, "/v1/agent/service/deregister/" + Uri.EscapeDataString(serviceId), null, null, false).ConfigureAwait(false);
            return new WriteResult<bool> { StatusCode = status, Response = status == HttpStatusCode.OK };
        }

        /// <summary>
        /// TimeSpan 转为Go duration: 整秒用 "{n}s", 否则 "{n}ms"
        /// </summary>
        private static string ToDuration(TimeSpan? span)
        {
            if (span == null)
            {
                return null;
            }
            long ms = (long)span.Value.TotalMilliseconds;
            return ms % 1000 == 0 ? $"{ms / 1000}s" : $"{ms}ms";
        }
    }
}
