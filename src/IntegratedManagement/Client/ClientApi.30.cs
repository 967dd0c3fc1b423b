using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace IntegratedManagement.Client;

/// <summary>
/// 고객사용 클라이언트의 백엔드·대시보드 API 진입점
/// </summary>
/// <remarks>
/// 주요 업무: 클라이언트가 웹서버 API를 호출해 인증 토큰이 포함된 요청, 화면/대시보드 데이터 조회, API 응답 역직렬화를 중앙에서 처리한다.
/// 호출 흐름: 메인 shell, dashboard, map, 화면별 서비스 코드에서 생성되어 웹서버의 동일 경로 API와 통신한다.
/// 데이터/보안 주의: 토큰, 로그인 상태, 서버 URL, API 오류 payload가 해당 API 계약으로 주고받아진다.
/// </remarks>
internal sealed partial class ClientApi : IDisposable
{
    /// <summary>
    /// 비동기 사용자 목록 조회 작업
    /// </summary>
    /// <remarks>
    /// 주요 업무: 클라이언트 사용자 목록을 페이지, 키워드, 부서 조건으로 API에서 조회한다.
    /// 호출 흐름: 메인 shell, 화면, dashboard, 또는 service opener에서 이 local API 함수를 호출하면 HttpClient로 웹서버의 동일 계약 경로에 요청한다.
    /// 데이터/보안 주의: 페이지/키워드/부서 조건, 사용자 목록 응답, API 오류 payload가 주요 전달 대상이다.
    /// </remarks>
    public async Task<UserListResponse> GetUsersAsync(
        int page,
        int limit,
        string? keyword,
        long? departmentId,
        CancellationToken token = default)
    {
        var query = new List<string>
        {
            $"{ApiRoutes.LegacyPage}{page}",
            $"{ApiRoutes.LegacyLimit}{limit}",
        };

        // A keyword that is only whitespace is dropped. Otherwise it is trimmed before escaping,
        // so "  a b " is sent as "a%20b".
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            query.Add($"{ApiRoutes.LegacyKeyword}{Uri.EscapeDataString(keyword.Trim())}");
        }

        // A department id of zero or below counts as no filter and is left out of the query.
        if (departmentId.HasValue && departmentId.Value > 0)
        {
            query.Add($"{ApiRoutes.LegacyDepartmentId}{departmentId.Value}");
        }

        // The joined parameters are appended directly to the route, so the route constant must
        // already end where the query string begins. Page and limit are always sent, whatever
        // their value.
        using var response = await _http.GetAsync(ApiRoutes.ClientUsersV2 + string.Join('&', query), token);
        await EnsureSuccessStatusCode(response, token);
        // A null body becomes an empty response, so callers never receive null.
        return await response.Content.ReadFromJsonAsync<UserListResponse>(_json, token) ?? new UserListResponse();
    }

    /// <summary>
    /// 비동기 메뉴 목록 조회 작업
    /// </summary>
    /// <remarks>
    /// 주요 업무: 메뉴와 모듈 목록을 API로 조회해 화면에 보일 메뉴로 정리하고 모듈 메뉴 목록을 갱신한다.
    /// 호출 흐름: 메인 shell, 화면, dashboard, 또는 service opener에서 이 local API 함수를 호출하면 HttpClient로 웹서버의 동일 계약 경로에 요청한다.
    /// 데이터/보안 주의: 메뉴/모듈 목록, API 오류 payload가 주요 전달 대상이다.
    /// </remarks>
    public async Task<IReadOnlyList<ClientMenu>> GetMenusAsync(CancellationToken token = default)
    {
        var response = await _http.GetFromJsonAsync<MenuEnvelope>(ApiRoutes.ClientMenu, _json, token);
        // A missing envelope or data yields an empty list, and the module registry is still
        // cleared and rebuilt from it.
        var menus = response?.Data?.Menus ?? new List<ClientMenu>();
        var visibleMenus = menus
            .Select(HideWorkProductionModules)
            .ToList();

        // Clearing first makes the module registry hold only the menus from this load. Without it,
        // entries from an earlier load would stay, even when this response is empty.
        _moduleMenus.Clear();
        RegisterModuleMenus(visibleMenus);
        return visibleMenus;
    }

    /// <summary>
    /// 비동기 대시보드 데이터 조회 작업
    /// </summary>
    /// <remarks>
    /// 주요 업무: 지정한 경로의 API 응답에서 data 값을 조회하고, 비어 있으면 오류로 처리한다.
    /// 호출 흐름: 메인 shell, 화면, dashboard, 또는 service opener에서 이 local API 함수를 호출하면 HttpClient로 웹서버의 동일 계약 경로에 요청한다.
    /// 데이터/보안 주의: 요청 경로, 응답 data, API 오류 payload가 주요 전달 대상이다.
    /// </remarks>
    public async Task<T> GetAsync<T>(string path)
        where T : class
    {
        using var response = await _http.GetAsync(path);
        await EnsureSuccessStatusCode(response);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<T>>(_json);
        // Unlike the other calls here, a missing body or missing data throws instead of returning
        // an empty object. This call also takes no cancellation token.
        return envelope?.Data ?? throw new InvalidDataException("응답 본문이 비었습니다.");
    }

    /// <summary>
    /// 비동기 경로 데이터 조회 작업
    /// </summary>
    /// <remarks>
    /// 주요 업무: 클라이언트 대시보드 데이터 조회 흐름에서 주문 요약 데이터를 조회합니다.
    /// 호출 흐름: shell 또는 화면 코드에서 이 함수를 호출해 웹서버 API 응답을 가져오고 UI 상태를 갱신한다.
    /// 데이터/보안 주의: 결과 page data 경로, API 오류 payload가 웹서버 API 계약을 통해 전달된다.
    /// </remarks>
    public async Task<OrderSummary> GetOrderPathDataAsync(CancellationToken token = default)
    {
        using var response = await _http.GetAsync(ApiRoutes.ClientOrderPath, token);
        await EnsureSuccessStatusCode(response, token);
        var response_value = await response.Content.ReadFromJsonAsync<DataEnvelope<OrderSummary>>(_json, token);
        // A missing envelope or data becomes an empty summary rather than null.
        return response_value?.Data ?? new OrderSummary();
    }

    /// <summary>
    /// 비동기 주문 목록 조회 작업
    /// </summary>
    /// <remarks>
    /// 주요 업무: 클라이언트 주문 목록을 목록 API로 상세 조회합니다.
    /// 호출 흐름: shell 또는 화면 코드에서 이 함수를 호출해 웹서버 API 응답을 가져오고 UI 상태를 갱신한다.
    /// 데이터/보안 주의: 주문 목록, 계약 식별자, CTN/USIM, API 오류 payload가 웹서버 API 계약을 통해 전달된다.
    /// </remarks>
    public async Task<OrderPageResult> GetOrderGridPageAsync(
        int page,
        int limit,
        string? keyword,
        string? status,
        string? startDate,
        string? endDate,
        CancellationToken token = default)
    {
        var query = new List<string>
        {
            $"{ApiRoutes.LegacyPage}{page}",
            $"{ApiRoutes.LegacyLimit}{limit}",
        };

        if (!string.IsNullOrWhiteSpace(keyword))
            query.Add($"{ApiRoutes.LegacyKeyword}{Uri.EscapeDataString(keyword.Trim())}");
        // Status and dates are escaped but not trimmed, unlike the keyword.
        if (!string.IsNullOrWhiteSpace(status))
            query.Add($"{ApiRoutes.LegacyStatus}{Uri.EscapeDataString(status)}");
        if (!string.IsNullOrWhiteSpace(startDate))
            query.Add($"{ApiRoutes.LegacyStartDate}{Uri.EscapeDataString(startDate)}");
        if (!string.IsNullOrWhiteSpace(endDate))
            query.Add($"{ApiRoutes.LegacyEndDate}{Uri.EscapeDataString(endDate)}");

        using var response = await _http.GetAsync(ApiRoutes.ClientOrderGridPage + string.Join('&', query), token);
        await EnsureSuccessStatusCode(response, token);
        var response_value = await response.Content.ReadFromJsonAsync<DataEnvelope<OrderPageResult>>(_json, token);
        // A missing envelope or data becomes an empty page rather than null.
        return response_value?.Data ?? new OrderPageResult();
    }

    /// <summary>
    /// 비동기 하위 티켓 정보에서 상위값 조회 작업
    /// </summary>
    /// <remarks>
    /// 주요 업무: 클라이언트 상위/하위 티켓 관리 화면에 필요한 하위 티켓 정보에서 상위값 조회 기능을 실행한다.
    /// 호출 흐름: 메인 shell, 화면, dashboard, 또는 service opener에서 이 local API 함수를 호출하면 HttpClient로 웹서버의 동일 계약 경로에 요청한다.
    /// 데이터/보안 주의: 상위/하위 티켓, 결과 상위 식별자, API 오류 payload가 주요 전달 대상이다.
    /// </remarks>
    public async Task<long?> TryGetParentTicketIdAsync(
        long subTicketId,
        CancellationToken token = default)
    {
        // The sub ticket id sits between the route prefix and the parent suffix.
        using var response = await _http.GetAsync(
            $"{ApiRoutes.LegacySubTicketPageDataV2}{subTicketId}{ApiRoutes.ParentPath}",
            token);
        await EnsureSuccessStatusCode(response, token);
        var response_value = await response.Content.ReadFromJsonAsync<DataEnvelope<SubTicketParent>>(_json, token);
        // Returns null when the body, the envelope or its data is empty, so callers must treat
        // null as "no parent found".
        return response_value?.Data?.TicketId;
    }

    /// <summary>
    /// 비동기 결제 계정 조회 작업
    /// </summary>
    /// <remarks>
    /// 주요 업무: 클라이언트 결제 관련 계정 조회 작업을 수행합니다.
    /// 호출 흐름: shell 또는 화면 코드에서 이 함수를 호출해 웹서버 API 응답을 가져오고 UI 상태를 갱신한다.
    /// 데이터/보안 주의: 결과 결제 계정 목록, API 오류 payload가 웹서버 API 계약을 통해 전달된다.
    /// </remarks>
    public async Task<IReadOnlyList<PaymentAccountOption>> GetPaymentAccountOptionsAsync(CancellationToken token = default)
    {
        using var response = await _http.GetAsync(ApiRoutes.ClientPaymentAccountOptions, token);
        await EnsureSuccessStatusCode(response, token);
        var response_value = await response.Content.ReadFromJsonAsync<DataEnvelope<List<PaymentAccountOption>>>(_json, token);
        return response_value?.Data ?? new List<PaymentAccountOption>();
    }
}
