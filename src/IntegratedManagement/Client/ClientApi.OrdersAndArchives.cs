/*
 * Client-side HTTP calls for inventory files and images, orders with their attachments and
 * contracts, the personal profile, report configuration, and archives with their categories,
 * ticket mappings and trademark import and sync jobs. Paths are built from baa.dvb members, with
 * query pairs added through AddQueryIfNotBlank. Requests then go through GetAsync, GetResultAsync,
 * SendJsonAsync or directly to SendRestAsync, and the wrappers run EnsureLoginAsync before
 * sending. Login state lives in the static CommonData (connection settings, account, password,
 * token, expiry) and Temp (token, expiry, cancellation source), which these methods read and
 * overwrite. When a response deserializes to null, some readers substitute an empty collection or
 * a default object and others throw.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using IntegratedManagement.Shared;
using InventoryManagement;
using OrderManagement;
using SkiaSharp;

namespace IntegratedManagement.Client
{
    internal sealed partial class ClientApi : IDisposable
    {
        /// <summary>
        /// Resolves the path to an absolute file and throws FileNotFoundException with the full
        /// path if it is missing. It then reads the whole file into memory and posts it as the
        /// multipart field "file", named after the file. The image flag only selects the target
        /// path through baa.dvb.Qf(image), and fromOrders is passed on to SendRestAsync. A null
        /// deserialized result becomes an exception, so callers never receive null.
        /// </summary>
        public async Task<InventoryAttachment> UploadInventoryFileAsync(string path, bool image,
            bool fromOrders = false)
        {
            var file = new FileInfo(Path.GetFullPath(path));
            if (!file.Exists) throw new FileNotFoundException("文件不存在", file.FullName);

            var content = new MultipartFormDataContent();
            var data = new ByteArrayContent(File.ReadAllBytes(file.FullName));
            content.Add(data, "file", file.Name);
            var result = await SendRestAsync<InventoryAttachment>(
                    new HttpRequestMessage(HttpMethod.Post, baa.dvb.Qf(image)) { Content = content }, default,
                    fromOrders)
                .ConfigureAwait(false);
            return result ?? throw new Exception("文件服务器返回数据不完整");
        }

        /// <summary>
        /// Decodes the file with SkiaSharp on the thread pool and fits it to the bounds 228 by 210
        /// through BigInventoryCdn.GetDrawableSize. It returns the result as a System.Drawing
        /// Bitmap by encoding to PNG in memory and loading that stream with Image.FromStream. It
        /// returns null when the file cannot be decoded or the resize fails, and it throws
        /// FileNotFoundException before any work if the file is missing.
        /// </summary>
        public async Task<Bitmap> LoadInventoryImageAsync(string path)
        {
            var file = new FileInfo(Path.GetFullPath(path));
            if (!file.Exists) throw new FileNotFoundException("图片不存在", file.FullName);

            return await Task.Run(() =>
            {
                using var sourceStream = File.OpenRead(file.FullName);
                using var sourceBitmap = SKBitmap.Decode(sourceStream);
                if (sourceBitmap == null) return null;
                // Only the comparison with the source size decides the branch below; the bounds
                // 228 and 210 are the maximum width and height handed to GetDrawableSize.
                var target = BigInventoryCdn.GetDrawableSize(sourceBitmap.Width, sourceBitmap.Height, 228, 210);
                // When the computed size equals the source size, the bitmap is re-encoded as-is
                // with no resampling; for example, a 100 by 80 source whose target is also 100 by
                // 80 takes this path.
                if (target.Width == sourceBitmap.Width && target.Height == sourceBitmap.Height)
                    using (var image = SKImage.FromBitmap(sourceBitmap))
                    {
                        using var encoded = image.Encode(SKEncodedImageFormat.Png, 100);
                        using var outputStream = new MemoryStream();
                        encoded.SaveTo(outputStream);
                        outputStream.Position = 0;
                        // Rewinding the stream to position 0 before Image.FromStream is required,
                        // because SaveTo leaves the position at the end of the written PNG data.
                        return (Bitmap)Image.FromStream(outputStream);
                    }

                // Resampling into an Rgba8888 bitmap of the target size uses default sampling
                // options; a null result from Resize makes the whole method return null instead of
                // throwing.
                using var resized = sourceBitmap.Resize(new SKImageInfo(target.Width, target.Height, SKColorType.Rgba8888),
                    SKSamplingOptions.Default);
                if (resized == null) return null;
                using (var image = SKImage.FromBitmap(resized))
                {
                    using var encoded = image.Encode(SKEncodedImageFormat.Png, 0);
                    using var outputStream = new MemoryStream();
                    encoded.SaveTo(outputStream);
                    outputStream.Position = 0;
                    return (Bitmap)Image.FromStream(outputStream);
                }
            });
        }

        /// <summary>
        /// Runs EnsureLoginAsync and then sends a GET through SendRestAsync with the caller's token
        /// and fromOrders flag. The result is whatever SendRestAsync produces, so callers below add
        /// their own null handling.
        /// </summary>
        internal async Task<T> GetAsync<T>(string path, CancellationToken token = default, bool fromOrders = false)
        {
            await EnsureLoginAsync(path).ConfigureAwait(false);
            return await SendRestAsync<T>(new HttpRequestMessage(HttpMethod.Get, path), token, fromOrders).ConfigureAwait(false);
        }

        /// <summary>
        /// Same flow as GetAsync but as a PUT, with the value serialized into a JSON body by
        /// JsonContent.Create and no cancellation token.
        /// </summary>
        private async Task<T> PutAsync<T>(string path, object value, bool fromOrders = false)
        {
            await EnsureLoginAsync(path).ConfigureAwait(false);
            return await SendRestAsync<T>(new HttpRequestMessage(HttpMethod.Put, path) { Content = JsonContent.Create(value) }, default,
                fromOrders).ConfigureAwait(false);
        }

        /// <summary>
        /// Throws InvalidOperationException when CommonData lacks a protocol, address or account,
        /// or the port is 0. When a stored expiry has passed, it logs in again with the saved
        /// credentials. A null ExpiresAt skips the re-login entirely.
        /// </summary>
        private async Task EnsureLoginAsync(string path)
        {
            if (string.IsNullOrWhiteSpace(CommonData.Protocol) || string.IsNullOrWhiteSpace(CommonData.Address) ||
                CommonData.Port == 0 || string.IsNullOrWhiteSpace(CommonData.Account))
                throw new InvalidOperationException("请先完成登录");
            // Expiry is compared against local DateTime.Now and is inclusive: an expiry of 10:00
            // triggers a re-login at 10:00 or later.
            if (CommonData.ExpiresAt != null && CommonData.ExpiresAt <= DateTime.Now)
            {
                // Account and password are copied into locals first because the CommonData fields
                // are nulled just below, before the login body is built from them.
                var account = CommonData.Account;
                var password = CommonData.Password;
                CommonData.Account = null;
                CommonData.Password = null;
                CommonData.Token = null;
                CommonData.ExpiresAt = null;
                // The anonymous body is serialized with property names account and password and
                // posted to baa.dvb.Al() through App.API.PostAsync; the response is discarded
                // here.
                await App.API.PostAsync<object, object>(baa.dvb.Al(), new { account, password }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Turns an HTTP response into a typed result. It clears the stored token and expiry, then
        /// reads the body as text and throws on a non-success status. It copies the token and
        /// expiry headers into Temp and finally deserializes the body with the options from
        /// baa.dvb.RD().
        /// </summary>
        private async Task<T> ReadResponseAsync<T>(HttpResponseMessage response, CancellationToken token = default)
        {
            CommonData.Token = null;
            CommonData.ExpiresAt = null;
            var contentText = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
            // The message is the response body when it has text. Otherwise it is baa.dvb.Iv
            // applied to the status name, for example "InternalServerError" for a 500, followed by
            // the numeric code, for example 500, on a new line.
            if (!response.IsSuccessStatusCode) throw new Exception(string.Format("{0}。\r\n（状态码: {1}）", string.IsNullOrWhiteSpace(contentText) ? baa.dvb.Iv(string.Format("{0}", response.StatusCode)) : contentText, (int)response.StatusCode));
            // Headers are read only after a successful status; when several values are present the
            // last one wins, and a missing header sets the Temp field to null.
            Temp.Token = response.Headers.Contains(baa.dvb.i9()) ? response.Headers.GetValues(baa.dvb.i9()).LastOrDefault() : null;
            Temp.ExpiresAt = response.Headers.Contains(baa.dvb.Ik()) ? response.Headers.GetValues(baa.dvb.Ik()).LastOrDefault() : null;
            // An empty successful body makes JsonSerializer.Deserialize throw JsonException, since
            // an empty string is not valid JSON.
            return JsonSerializer.Deserialize<T>(contentText, baa.dvb.RD());
        }

        public Task<OrderOptions> GetOrderOptionsAsync()
        {
            return GetResultAsync<OrderOptions>(baa.dvb.HA());
        }

        /// <summary>
        /// page and limit are always sent; each optional filter is handed to AddQueryIfNotBlank.
        /// Unset nullable ids become null strings through ?.ToString(). The collected pairs are
        /// joined with '&amp;' and appended to baa.dvb.Hf().
        /// </summary>
        public Task<OrderSearchResult> SearchOrdersAsync(int page, int limit, string keyword, string status,
            long? salesId, long? agentId, long? parentId, long? subjectId, string from, string to)
        {
            var query = new List<string>();
            {
                query.Add($"{baa.dvb.Ha()}{page}");
                query.Add($"{baa.dvb.HB()}{limit}");
            }
            AddQueryIfNotBlank(baa.dvb.Hb(), keyword, ref query);
            AddQueryIfNotBlank(baa.dvb.HC(), status, ref query);
            AddQueryIfNotBlank(baa.dvb.Hc(), salesId?.ToString(), ref query);
            AddQueryIfNotBlank(baa.dvb.HD(), agentId?.ToString(), ref query);
            AddQueryIfNotBlank(baa.dvb.Hd(), parentId?.ToString(), ref query);
            AddQueryIfNotBlank(baa.dvb.HE(), subjectId?.ToString(), ref query);
            AddQueryIfNotBlank(baa.dvb.He(), from, ref query);
            AddQueryIfNotBlank(baa.dvb.HF(), to, ref query);
            return GetResultAsync<OrderSearchResult>(baa.dvb.Hf() + string.Join('&', query));
        }

        public Task<OrderDetail> GetOrderDetailAsync(long id)
        {
            // The order id is appended directly to the baa.dvb.HG() prefix, which
            // GetOrderContractTemplatesAsync reuses with a suffix.
            return GetResultAsync<OrderDetail>($"{baa.dvb.HG()}{id}");
        }

        /// <summary>
        /// When the stored expiry has passed, it first logs in through Net.PostAsync inside
        /// ExecuteApiAsync with the saved account and password. It then uploads the file as
        /// multipart field "file" and throws with baa.dvb.IJ() if the result deserializes to null.
        /// </summary>
        public async Task<OrderImportResult> ImportOrdersAsync(string file)
        {
            if (CommonData.ExpiresAt != null && CommonData.ExpiresAt <= DateTime.Now)
                await ExecuteApiAsync(async () => await Net.PostAsync<LoginRequest, LoginResponse>(baa.dvb.Ii(),
                    new LoginRequest(CommonData.Account, CommonData.Password))!);
            // A fresh CancellationTokenSource is stored in the shared Temp before sending, and its
            // token is the one passed to SendRestAsync. Cancelling Temp.CancellationTokenSource
            // therefore cancels this upload.
            Temp.CancellationTokenSource = new CancellationTokenSource();
            var info = new FileInfo(Path.GetFullPath(file));
            // The file check runs after the optional re-login and after
            // Temp.CancellationTokenSource is replaced, so a missing file still leaves those side
            // effects in place.
            if (!info.Exists) throw new FileNotFoundException("文件不存在", info.FullName);
            var content = new MultipartFormDataContent();
            content.Add(new ByteArrayContent(File.ReadAllBytes(info.FullName)), "file", info.Name);
            var ret = await SendRestAsync<OrderImportResult>(
                    new HttpRequestMessage(HttpMethod.Post, baa.dvb.Ij()) { Content = content },
                    Temp.CancellationTokenSource.Token)
                .ConfigureAwait(false);
            if (ret == null) throw new Exception(baa.dvb.IJ());
            return ret;
        }

        public Task<List<OrderTemplate>> GetOrderContractTemplatesAsync(long id)
        {
            return GetResultAsync<List<OrderTemplate>>($"{baa.dvb.HG()}{id}{baa.dvb.Hg()}");
        }

        /// <summary>
        /// Follows the same re-login, cancellation-source and multipart steps as ImportOrdersAsync.
        /// The upload goes to baa.dvb.IO() followed by the order id and baa.dvb.IP(), and the
        /// response body is discarded.
        /// </summary>
        public async Task UploadOrderAttachmentAsync(long id, string file)
        {
            if (CommonData.ExpiresAt != null && CommonData.ExpiresAt <= DateTime.Now)
                await ExecuteApiAsync(async () => await Net.PostAsync<LoginRequest, LoginResponse>(baa.dvb.El(),
                    new LoginRequest(CommonData.Account, CommonData.Password))!);
            Temp.CancellationTokenSource = new CancellationTokenSource();
            var info = new FileInfo(Path.GetFullPath(file));
            if (!info.Exists) throw new FileNotFoundException("文件不存在", info.FullName);
            var content = new MultipartFormDataContent();
            content.Add(new ByteArrayContent(File.ReadAllBytes(info.FullName)), "file", info.Name);
            await SendRestAsync<object>(
                    new HttpRequestMessage(HttpMethod.Post, $"{baa.dvb.IO()}{id}{baa.dvb.IP()}") { Content = content },
                    Temp.CancellationTokenSource.Token)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Throws when file is null, and creates the destination folder, which is a no-op if it
        /// already exists. It downloads the attachment addressed by its key into a file whose name
        /// comes from baa.dvb.Iz, given the key's file name and the key plus the extension of
        /// file.Name.
        /// </summary>
        public async Task DownloadOrderAttachmentAsync(long id, OrderAttachment file, string destination)
        {
            if (file == null) throw new Exception(baa.dvb.IN());
            Directory.CreateDirectory(destination);
            // The key is escaped with Uri.EscapeDataString so separators inside it stay in one
            // path segment; a key "a/b" becomes "a%2Fb" in the URL.
            await App.API.DownloadAsync($"{baa.dvb.IO()}{id}{baa.dvb.IP()}{Uri.EscapeDataString(file.Key)}",
                Path.Combine(destination, baa.dvb.Iz(Path.GetFileName(file.Key), $"{file.Key}{Path.GetExtension(file.Name)}")));
        }

        public async Task DeleteOrderAttachmentAsync(long id, string key)
        {
            // Uses DELETE with an empty JSON object as the body, on the same attachment path as
            // the download plus the baa.dvb.IQ() suffix.
            await SendJsonAsync<object>(HttpMethod.Delete,
                $"{baa.dvb.IO()}{id}{baa.dvb.IP()}{Uri.EscapeDataString(key)}{baa.dvb.IQ()}", new { });
        }

        public async Task GenerateOrderContractAsync(long id, OrderContractInput input)
        {
            await SendJsonAsync<object>(HttpMethod.Post, $"{baa.dvb.IH()}{id}{baa.dvb.IR()}", input);
        }

        /// <summary>
        /// When approving, the ids are joined with commas into the path, so [3, 7] yields the
        /// suffix "3,7", and they are also sent in the body. When rejecting, the fixed path
        /// baa.dvb.IT() is used and the ids travel only in the body.
        /// </summary>
        public async Task ChangeOrdersAsync(List<long> ids, bool approve)
        {
            await SendJsonAsync<object>(HttpMethod.Post,
                approve ? $"{baa.dvb.IS()}{string.Join(',', ids)}" : baa.dvb.IT(),
                new { ids });
        }

        public async Task AddOrderRecordAsync(long id, string content)
        {
            await SendJsonAsync<object>(HttpMethod.Post, $"{baa.dvb.IU()}{id}{baa.dvb.IV()}", new { content });
        }

        /// <summary>
        /// Calls EnsureLoginAsync and then GetAsync, which runs the same check before the GET;
        /// TResult is restricted to reference types.
        /// </summary>
        private async Task<TResult> GetResultAsync<TResult>(string path) where TResult : class
        {
            await EnsureLoginAsync(path).ConfigureAwait(false);
            return await GetAsync<TResult>(path).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the query as one string: page and limit first, then optional keyword, status,
        /// start and end date. The status is converted with CommonHelper.ToKebabCase before it is
        /// added. The baa.dvb.IW() prefix is prepended last, and a null result throws with
        /// baa.dvb.IX().
        /// </summary>
        public async Task<OrderPageResult> GetOrdersAsync(int page, int limit, string keyword, string status,
            string startDate, string endDate, CancellationToken token = default)
        {
            var queryValue = $"{baa.dvb.Ix()}{page}{baa.dvb.Il()}{limit}";
            AddQueryIfNotBlank(baa.dvb.Iy(), keyword, ref queryValue);
            AddQueryIfNotBlank(baa.dvb.Im(), CommonHelper.ToKebabCase(status), ref queryValue);
            AddQueryIfNotBlank(baa.dvb.Iq(), startDate, ref queryValue);
            AddQueryIfNotBlank(baa.dvb.IE(), endDate, ref queryValue);
            queryValue = $"{baa.dvb.IW()}{queryValue}";
            return await GetAsync<OrderPageResult>(queryValue, token).ConfigureAwait(false) ??
                   throw new Exception(baa.dvb.IX());
        }

        public async Task<OrderSummary> GetOrderSummaryAsync(CancellationToken token = default)
        {
            return await GetAsync<OrderSummary>(baa.dvb.IY(), token).ConfigureAwait(false) ??
                   throw new Exception(baa.dvb.IZ());
        }

        /// <summary>
        /// The login check receives baa.dvb.Ia() rather than the request path; the PUT carries no
        /// body and its response is discarded.
        /// </summary>
        public async Task ApproveOrderAsync(long id, CancellationToken token = default)
        {
            await EnsureLoginAsync(baa.dvb.Ia()).ConfigureAwait(false);
            await SendRestAsync<object>(new HttpRequestMessage(HttpMethod.Put, $"{baa.dvb.Ib()}{id}{baa.dvb.Ic()}"), token).ConfigureAwait(false);
        }

        /// <summary>
        /// Posts the input as a JSON body after the login check; the response is discarded.
        /// </summary>
        public async Task CreateOrderAsync(OrderWriteInputClient input, CancellationToken token = default)
        {
            await EnsureLoginAsync(baa.dvb.Ia()).ConfigureAwait(false);
            await SendRestAsync<object>(new HttpRequestMessage(HttpMethod.Post, baa.dvb.Id()) { Content = JsonContent.Create(input) },
                token).ConfigureAwait(false);
        }

        /// <summary>
        /// Same as CreateOrderAsync but as a PUT on baa.dvb.Ib(), the order id and baa.dvb.Ie().
        /// </summary>
        public async Task UpdateOrderAsync(long id, OrderWriteInputClient input, CancellationToken token = default)
        {
            await EnsureLoginAsync(baa.dvb.Ia()).ConfigureAwait(false);
            await SendRestAsync<object>(new HttpRequestMessage(HttpMethod.Put, $"{baa.dvb.Ib()}{id}{baa.dvb.Ie()}") { Content = JsonContent.Create(input) },
                token).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends DELETE without a body to baa.dvb.Ib() followed by the order id.
        /// </summary>
        public async Task DeleteOrderAsync(long id, CancellationToken token = default)
        {
            await EnsureLoginAsync(baa.dvb.Ia()).ConfigureAwait(false);
            await SendRestAsync<object>(new HttpRequestMessage(HttpMethod.Delete, $"{baa.dvb.Ib()}{id}"), token).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the profile without a cancellation token; a null result throws with baa.dvb.Ih().
        /// </summary>
        public async Task<PersonalProfile> GetProfileAsync()
        {
            return await GetAsync<PersonalProfile>(baa.dvb.Ig()) ?? throw new Exception(baa.dvb.Ih());
        }

        /// <summary>
        /// Uploads the avatar as multipart field "file" and returns the updated profile the server
        /// sends back. A missing file throws FileNotFoundException, and a null result throws with
        /// the same baa.dvb.Ih() message as GetProfileAsync.
        /// </summary>
        public async Task<PersonalProfile> SaveProfileAvatarAsync(string path)
        {
            var file = new FileInfo(Path.GetFullPath(path));
            if (!file.Exists) throw new FileNotFoundException("头像文件不存在", file.FullName);
            var content = new MultipartFormDataContent();
            content.Add(new ByteArrayContent(File.ReadAllBytes(file.FullName)), "file", file.Name);
            return await SendRestAsync<PersonalProfile>(
                new HttpRequestMessage(HttpMethod.Post, baa.dvb.RW()) { Content = content }).ConfigureAwait(false) ?? throw new Exception(baa.dvb.Ih());
        }

        /// <summary>
        /// Re-logs in through Net.PostAsync when the stored expiry has passed, then runs
        /// EnsureLoginAsync. It sends the current and new password as a JSON PUT body and discards
        /// the response.
        /// </summary>
        public async Task ChangeProfilePasswordAsync(string current, string password)
        {
            if (CommonData.ExpiresAt != null && CommonData.ExpiresAt <= DateTime.Now)
                await ExecuteApiAsync(async () => await Net.PostAsync<LoginRequest, LoginResponse>(baa.dvb.Ii(),
                    new LoginRequest(CommonData.Account, CommonData.Password)));
            await EnsureLoginAsync(baa.dvb.Ij()).ConfigureAwait(false);
            await SendJsonAsync<object>(HttpMethod.Put, baa.dvb.RX(), new { current, password }).ConfigureAwait(false);
        }

        /// <summary>
        /// Same flow as GetResultAsync without the reference-type restriction, so value types such
        /// as JsonElement can be read.
        /// </summary>
        internal async Task<T> LoadAsync<T>(string path)
        {
            await EnsureLoginAsync(path).ConfigureAwait(false);
            return await GetAsync<T>(path).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the login check, sends value as a JSON body with the given method and discards the
        /// response, which is deserialized as object.
        /// </summary>
        internal async Task SendJsonAsync<T>(HttpMethod method, string path, T value)
        {
            await EnsureLoginAsync(path).ConfigureAwait(false);
            await SendRestAsync<object>(new HttpRequestMessage(method, path) { Content = JsonContent.Create(value) });
        }

        public async Task<ReportConfiguration> GetReportConfigurationAsync(CancellationToken token = default)
        {
            return await GetAsync<ReportConfiguration>(baa.dvb.eG(), token).ConfigureAwait(false) ??
                   throw new Exception(baa.dvb.eH());
        }

        /// <summary>
        /// A null id creates the category with a POST to baa.dvb.eI(); otherwise a PUT to
        /// baa.dvb.eJ() plus the id updates it.
        /// </summary>
        public async Task SaveReportCategoryAsync(long? id, ReportCategoryInput input,
            CancellationToken token = default)
        {
            if (id == null)
                await SendRestAsync<object>(HttpMethod.Post, baa.dvb.eI(), input, default, token).ConfigureAwait(false);
            else
                await SendRestAsync<object>(HttpMethod.Put, $"{baa.dvb.eJ()}{id}", input, default, token).ConfigureAwait(false);
        }

        /// <summary>
        /// DELETE with an empty JSON object body, following the same pattern as the other deletes
        /// here.
        /// </summary>
        public async Task DeleteReportCategoryAsync(long id, CancellationToken token = default)
        {
            await SendRestAsync<object>(HttpMethod.Delete, $"{baa.dvb.eK()}{id}", new { }, default, token).ConfigureAwait(false);
        }

        /// <summary>
        /// employeeId stays null in the body when omitted. Unlike the other report calls, this one
        /// passes true as the final argument of the SendRestAsync overload.
        /// </summary>
        public async Task UpdateReportCellAsync(long id, string key, string value, CancellationToken token = default,
            long? employeeId = null)
        {
            await SendRestAsync<object>(HttpMethod.Put, $"{baa.dvb.eL()}{id}",
                    new { employeeId, key, value }, default, token, true)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// A null response yields ArchivePermissions(false, false), so callers always receive an
        /// object, with both flags false in that case.
        /// </summary>
        public async Task<ArchivePermissions> GetArchivePermissionsAsync(CancellationToken token = default)
        {
            return await GetAsync<ArchivePermissions>(baa.dvb.eM(), token).ConfigureAwait(false) ?? new ArchivePermissions(false, false);
        }

        /// <summary>
        /// A null response yields an empty array; the archive list readers below follow the same
        /// rule.
        /// </summary>
        public async Task<IReadOnlyList<ArchiveCategory>> GetArchiveCategoriesAsync(CancellationToken token = default)
        {
            return await GetAsync<IReadOnlyList<ArchiveCategory>>(baa.dvb.eN(), token).ConfigureAwait(false) ??
                   Array.Empty<ArchiveCategory>();
        }

        /// <summary>
        /// With a blank keyword nothing may be added to the list, and the path is then just
        /// baa.dvb.eP() with nothing appended.
        /// </summary>
        public async Task<IReadOnlyList<ArchiveCustomerOption>> SearchArchiveCustomersAsync(
            string keyword, CancellationToken token = default)
        {
            var queryValue = new List<string>();
            AddQueryIfNotBlank(baa.dvb.eO(), keyword, ref queryValue);
            return await GetAsync<IReadOnlyList<ArchiveCustomerOption>>(baa.dvb.eP() + string.Join('&', queryValue), token)
                       .ConfigureAwait(false) ??
                   Array.Empty<ArchiveCustomerOption>();
        }

        public async Task<IReadOnlyList<ArchiveOrderOption>> GetArchiveCustomerOrdersAsync(
            long customerId, CancellationToken token = default)
        {
            // The customer id sits between baa.dvb.eQ() and baa.dvb.eR() in the path.
            return await GetAsync<IReadOnlyList<ArchiveOrderOption>>($"{baa.dvb.eQ()}{customerId}{baa.dvb.eR()}", token)
                       .ConfigureAwait(false) ??
                   Array.Empty<ArchiveOrderOption>();
        }

        public async Task<IReadOnlyList<ArchiveManagerOption>> GetArchiveAccountantOptionsAsync(
            CancellationToken token = default)
        {
            return await GetAsync<IReadOnlyList<ArchiveManagerOption>>(baa.dvb.eS(), token).ConfigureAwait(false) ??
                   Array.Empty<ArchiveManagerOption>();
        }

        /// <summary>
        /// includeUserId is appended after "?" with the baa.dvb.UH() key; for 42 the path becomes
        /// baa.dvb.eT() + "?" + baa.dvb.UH() + "42", and for null the base path is sent unchanged.
        /// </summary>
        public async Task<IReadOnlyList<ArchiveManagerOption>> GetArchiveManagerOptionsAsync(
            long? includeUserId = null, CancellationToken token = default)
        {
            var path = baa.dvb.eT();
            if (includeUserId != null) path += $"?{baa.dvb.UH()}{includeUserId}";
            return await GetAsync<IReadOnlyList<ArchiveManagerOption>>(path, token).ConfigureAwait(false) ??
                   Array.Empty<ArchiveManagerOption>();
        }

        public async Task<IReadOnlyList<ArchiveTicketMapping>> GetArchiveTicketMappingsAsync(
            CancellationToken token = default)
        {
            return await GetAsync<IReadOnlyList<ArchiveTicketMapping>>(baa.dvb.eU(), token).ConfigureAwait(false) ??
                   Array.Empty<ArchiveTicketMapping>();
        }

        public async Task<IReadOnlyList<ArchiveTicketFieldOption>> GetArchiveTicketFieldOptionsAsync(
            CancellationToken token = default)
        {
            return await GetAsync<IReadOnlyList<ArchiveTicketFieldOption>>(baa.dvb.eV(), token).ConfigureAwait(false) ??
                   Array.Empty<ArchiveTicketFieldOption>();
        }

        public async Task<IReadOnlyList<ArchiveFieldDefinition>> GetArchiveCategoryFieldsAsync(long categoryId,
            CancellationToken token = default)
        {
            // The category id sits between baa.dvb.eW() and baa.dvb.eX(); a null response yields
            // an empty array.
            return await GetAsync<IReadOnlyList<ArchiveFieldDefinition>>(
                       $"{baa.dvb.eW()}{categoryId}{baa.dvb.eX()}", token)
                       .ConfigureAwait(false) ??
                   Array.Empty<ArchiveFieldDefinition>();
        }

        public async Task SaveArchiveTicketMappingsAsync(long categoryId, IReadOnlyList<long> ticketTypeIds,
            CancellationToken token = default)
        {
            // Sends the category id and the full list of ticket type ids as a PUT body to
            // baa.dvb.eV(); the response is discarded.
            await SendRestAsync<object?>(HttpMethod.Put, baa.dvb.eV(), new { categoryId, ticketTypeIds }, default, token)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// A null id creates the category with a POST to baa.dvb.eY(); otherwise a PUT to
        /// baa.dvb.eZ() plus the id updates it. Both send the same body, with null ticketTypeIds or
        /// fields replaced by empty arrays so the body carries [] for them. remindMonths is passed
        /// through as given.
        /// </summary>
        public async Task SaveArchiveCategoryAsync(long? id, string name, long parentId,
            IReadOnlyList<long>? ticketTypeIds = null, IReadOnlyList<ArchiveFieldDefinition>? fields = null,
            CancellationToken token = default, int? remindMonths = null)
        {
            if (id == null)
                await SendRestAsync<object?>(
                    HttpMethod.Post,
                    baa.dvb.eY(),
                    new
                    {
                        name,
                        parentId,
                        remindMonths,
                        ticketTypeIds = ticketTypeIds ?? Array.Empty<long>(),
                        fields = fields ?? Array.Empty<ArchiveFieldDefinition>()
                    },
                    default,
                    token).ConfigureAwait(false);
            else
                await SendRestAsync<object?>(
                    HttpMethod.Put,
                    $"{baa.dvb.eZ()}{id}",
                    new
                    {
                        name,
                        parentId,
                        remindMonths,
                        ticketTypeIds = ticketTypeIds ?? Array.Empty<long>(),
                        fields = fields ?? Array.Empty<ArchiveFieldDefinition>()
                    },
                    default,
                    token).ConfigureAwait(false);
        }

        public async Task DeleteArchiveCategoryAsync(long id, CancellationToken token = default)
        {
            // Uses the same baa.dvb.eZ() prefix as the update branch of SaveArchiveCategoryAsync,
            // with DELETE and an empty body.
            await SendRestAsync<object?>(HttpMethod.Delete, $"{baa.dvb.eZ()}{id}", new { }, default, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Reuses the page, limit, name, status and date keys of GetOrdersAsync. categoryId and
        /// managerId are appended directly when present, while string filters go through
        /// AddQueryIfNotBlank. Unlike GetOrdersAsync, status is not kebab-cased. A null response
        /// yields an empty ArchivePage.
        /// </summary>
        public async Task<ArchivePage> GetArchivesAsync(
            long? categoryId, string? customerName, string? name, string? status,
            long? managerId, string? startDate, string? endDate, string? sort,
            string? statFilter, int page, int limit, CancellationToken token = default)
        {
            var queryValue = $"{baa.dvb.Ix()}{page}{baa.dvb.Il()}{limit}";
            if (categoryId != null) queryValue += $"{baa.dvb.fi()}{categoryId}";
            AddQueryIfNotBlank(baa.dvb.fj(), customerName, ref queryValue);
            AddQueryIfNotBlank(baa.dvb.Iy(), name, ref queryValue);
            AddQueryIfNotBlank(baa.dvb.Im(), status, ref queryValue);
            if (managerId != null) queryValue += $"{baa.dvb.fk()}{managerId}";
            AddQueryIfNotBlank(baa.dvb.fl(), sort, ref queryValue);
            AddQueryIfNotBlank(baa.dvb.fm(), statFilter, ref queryValue);
            AddQueryIfNotBlank(baa.dvb.Iq(), startDate, ref queryValue);
            AddQueryIfNotBlank(baa.dvb.IE(), endDate, ref queryValue);
            return await GetAsync<ArchivePage>(baa.dvb.fn() + queryValue, token).ConfigureAwait(false) ?? new ArchivePage();
        }

        /// <summary>
        /// Reads the response as a raw JsonElement and returns the string property baa.dvb.fp()
        /// when the root is an object. A default element has ValueKind Undefined and yields null,
        /// while a non-string property value makes GetString throw InvalidOperationException.
        /// </summary>
        public async Task<string?> GetArchiveImportAgencyAsync()
        {
            var response = await GetAsync<JsonElement>(baa.dvb.fq());
            return response.ValueKind == JsonValueKind.Object &&
                   response.TryGetProperty(baa.dvb.fp(), out var value)
                ? value.GetString()
                : null;
        }

        /// <summary>
        /// Uploads the file as multipart field "file" with no cancellation token and true as the
        /// final argument. It returns the job id read as a GUID from property baa.dvb.Ua(), and a
        /// missing or non-GUID value throws with baa.dvb.fs().
        /// </summary>
        public async Task<Guid> StartArchiveFileImportAsync(string path)
        {
            var file = new FileInfo(Path.GetFullPath(path));
            if (!file.Exists) throw new FileNotFoundException("文件不存在", file.FullName);
            var content = new MultipartFormDataContent();
            content.Add(new ByteArrayContent(File.ReadAllBytes(file.FullName)), "file", file.Name);
            var result = await SendRestAsync<JsonElement>(
                    new HttpRequestMessage(HttpMethod.Post, baa.dvb.fr()) { Content = content }, CancellationToken.None,
                    true)
                .ConfigureAwait(false);
            // TryGetProperty requires an object root, so a response whose root is not a JSON
            // object throws InvalidOperationException instead of reaching the baa.dvb.fs()
            // message.
            return result.TryGetProperty(baa.dvb.Ua(), out var value) && value.TryGetGuid(out var jobId)
                ? jobId
                : throw new Exception(baa.dvb.fs());
        }

        /// <summary>
        /// The keyword is escaped into the query, so "A&amp;B" becomes "A%26B". The second pair
        /// comes from baa.dvb.Iz with the name "searchType" and the number as text. When no job id
        /// is found this returns Guid.Empty instead of throwing, unlike
        /// StartArchiveFileImportAsync.
        /// </summary>
        public async Task<Guid> StartArchiveTrademarkImportAsync(string keyword, int searchType)
        {
            var result = await SendRestAsync<JsonElement>(new HttpRequestMessage(HttpMethod.Post, $"{baa.dvb.fr()}{baa.dvb.ft()}{Uri.EscapeDataString(keyword)}&{baa.dvb.Iz(nameof(searchType), $"{searchType}")}"), CancellationToken.None).ConfigureAwait(false);
            return result.TryGetProperty(baa.dvb.Ua(), out var value) && value.TryGetGuid(out var jobId) ? jobId : new Guid();
        }

        public async Task<Guid> StartTrademarkSyncAsync()
        {
            // The job is started through SendJobAsync with only a path.
            return await SendJobAsync(baa.dvb.fu()).ConfigureAwait(false);
        }

        /// <summary>
        /// Requests basic info, status and gazettes unconditionally, with notices included only
        /// when the caller asks. The body and a message text are passed on to SendJobAsync, which
        /// returns the job id.
        /// </summary>
        public async Task<Guid> StartSingleArchiveTrademarkSyncAsync(long archiveId, bool notices,
            CancellationToken token = default)
        {
            var value = new
            {
                archiveId,
                options = new { basicInfo = true, status = true, gazettes = true, notices }
            };
            return await SendJobAsync(baa.dvb.fv(), value, token, "商标详情已过期，请先重新搜索商标").ConfigureAwait(false);
        }

        /// <summary>
        /// Polls the job at baa.dvb.fv(), the archive id, baa.dvb.fx() and the job id. A null
        /// response yields a placeholder status with empty strings and zero counts instead of null.
        /// </summary>
        public async Task<ArchiveTrademarkSyncStatus> GetSingleArchiveTrademarkSyncAsync(
            long archiveId, Guid jobId, CancellationToken token = default)
        {
            return await GetAsync<ArchiveTrademarkSyncStatus>(
                       $"{baa.dvb.fv()}{archiveId}{baa.dvb.fx()}{jobId}", token).ConfigureAwait(false) ??
                   new ArchiveTrademarkSyncStatus("", 0, 0, 0, 0, "");
        }
    }
}
