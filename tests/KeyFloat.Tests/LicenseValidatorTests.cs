using KeyFloat.Core.Services;

namespace KeyFloat.Tests;

public sealed class LicenseValidatorTests
{
    // 2026-06-01T00:00:00Z; the vouchers below are issued 2026-01-01 (mjuohs00) unless a rule says otherwise.
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly string Signature = new('A', 86);
    private readonly LicenseValidator _validator = new();

    [Theory]
    [InlineData("KF2.AbcdefghijKLMNOPqrst.mjuohs00.SIG")]
    [InlineData("KF1.AbcdefghijKLMNOPqrst.mjuohs00")]
    [InlineData("KF1.AbcdefghijKLMNOPqrs.mjuohs00.SIG")]
    [InlineData("KF1.AbcdefghijKLMNOPqrstuvwxyzABCDEFG.mjuohs00.SIG")]
    [InlineData("KF1.AbcdefghijKLMNOPqrs!.mjuohs00.SIG")]
    [InlineData("KF1.abcdefghijklmnopqrst.mjuohs00.SIG")]
    [InlineData("KF1.ABCDEFGHIJKLMNOPQRST.mjuohs00.SIG")]
    [InlineData("KF1.AbcdefghijKLMNOPqrst.mjuo*s00.SIG")]
    [InlineData("KF1.AbcdefghijKLMNOPqrst.zzzzzzzzzzzzz.SIG")]
    [InlineData("KF1.AbcdefghijKLMNOPqrst.m5d4ppi8.SIG")]
    [InlineData("KF1.AbcdefghijKLMNOPqrst.mpxav400.SIG")]
    [InlineData("KF1.AbcdefghijKLMNOPqrst.mjuohs00.AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
    [InlineData("KF1.AbcdefghijKLMNOPqrst.mjuohs00.*")]
    [InlineData("KF1.AbcdefghijKLMNOPqrst.mjuohs00.SIG")]
    public void VoucherBreakingARuleIsRefused(string voucher)
    {
        Assert.False(_validator.IsValidVoucher(voucher.Replace("SIG", Signature), Now));
    }

    [Theory]
    [InlineData("")]
    [InlineData("not base64!")]
    [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=")]
    public void MadeUpAdministratorCodeAndProofsAreRefused(string proof)
    {
        Assert.False(_validator.IsAdministratorCode("KEYFLOAT-ADMIN"));
        Assert.False(_validator.IsValidAdministratorActivationProof(proof, Now));
    }
}
