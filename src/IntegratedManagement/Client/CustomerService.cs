using System.Net.Http.Json;
using System.Text.Json;

namespace IntegratedManagement.Client;

/// <summary>거래처 목록 서버 페이지 응답</summary>
internal sealed record CustomerListResponse(
    List<CustomerRow> Data,
    CustomerPagination? Pagination)
{
    /// <summary>
    /// The empty form starts with an empty Data list and no pagination, so Data is not null here.
    /// </summary>
    public CustomerListResponse() : this(new List<CustomerRow>(), null) { }
}

/// <summary>거래처 목록 서버 페이지 페이지네이션 정보.</summary>
internal sealed record CustomerPagination(long Total, int Page, int Limit);

/// <summary>거래처 month 단위 계산 통계.</summary>
internal sealed record CustomerStatisticsResult(
    long TotalCustomers,    // 총 고객 수
    long NewThisMonth,  // 이번달 신규
    long KeyCustomers,  // 주요 고객
    long DealCustomers, // 계약 고객
    long ActiveCustomers,   // 활성 고객
    long InactiveCustomers, // 비활성 고객
    long NewFollowUps,  // 신규 후속
    Dictionary<string, long>? Sources = null)
{
    /// <summary>
    /// The empty form has every count at zero and no Sources map.
    /// </summary>
    public CustomerStatisticsResult() : this(0L, 0L, 0L, 0L, 0L, 0L, 0L, null) { }
}
