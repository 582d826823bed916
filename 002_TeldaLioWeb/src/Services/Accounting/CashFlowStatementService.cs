namespace TeldaLio.Web.Services.Accounting;

public sealed class CashFlowStatementService
{
    public Task<CashFlowStatementDto> GetAsync(DateTime from, DateTime to) => throw new NotImplementedException();
    public Task<decimal> GetCashAsOfAsync(DateTime asOf) => throw new NotImplementedException();
}
public sealed record CashFlowStatementDto(decimal ClosingCash);
