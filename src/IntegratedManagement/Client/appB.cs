/*
 * Records for one page of orders: each row is kept as raw JSON fields, with paging numbers and
 * aggregate totals. The parameterless constructors give an empty first page of 10 with a zeroed
 * summary.
 */
namespace IntegratedManagement.Client;

using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
internal sealed record OrderPageResult(List<Dictionary<string,JsonElement>> List,long Total,int Page,int Limit,OrderSummary Summary)
{
    public OrderPageResult():this(new List<Dictionary<string,JsonElement>>(),0,1,10,new OrderSummary()){}
}
internal sealed record OrderSummary(long TotalCount,decimal TotalAmount,decimal PaidAmount,long PendingCount,long ApprovedCount=0,long CompletedCount=0,decimal MonthlyAmount=0,decimal AveragePaymentCycle=0)
{
    public OrderSummary():this(0,0m,0m,0,0,0,0m,0m){}
}
