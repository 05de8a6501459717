/*
 * Pins down the pure rules in Domain that the provisioning jobs rely on. These cover which
 * failures an API answer counts as and how those map to the panel's refusal reasons. They also
 * cover how references, periods, names, image ids, plan ids, statuses, sizes, default users and
 * mark keys are read or built. Each row gives a plain input and the exact result expected, so a
 * failing row points at the rule that moved.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.Contabo.Domain;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Contabo.Domain.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Contabo.Tests;

/// <summary>The rules in Domain that the jobs rest on.</summary>
public sealed class DomainRuleTests
{
    /// <summary>
    /// A failure is named only when the body's status code equals the HTTP status and is one of
    /// 400, 401, 402, 403 or 404. A missing body code, or one that differs (404 with 400 in the
    /// body), gives null. So do 429 and 500, even when the body repeats them.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, 404, ContaboFailure.NotFound)]
    [InlineData(HttpStatusCode.Unauthorized, 401, ContaboFailure.AccessDenied)]
    [InlineData(HttpStatusCode.Forbidden, 403, ContaboFailure.AccessDenied)]
    [InlineData(HttpStatusCode.PaymentRequired, 402, ContaboFailure.PaymentRequired)]
    [InlineData(HttpStatusCode.BadRequest, 400, ContaboFailure.Rejected)]
    [InlineData(HttpStatusCode.NotFound, null, null)]
    [InlineData(HttpStatusCode.NotFound, 400, null)]
    [InlineData(HttpStatusCode.TooManyRequests, 429, null)]
    [InlineData(HttpStatusCode.InternalServerError, 500, null)]
    public void Classify_names_a_failure_only_where_the_body_repeats_a_known_status(
        HttpStatusCode http, int? body, ContaboFailure? expected) =>
        Assert.Equal(expected, ContaboErrors.Classify(http, body));

    /// <summary>
    /// AccessDenied has no reason of its own and becomes UnreachablePanel, so bad credentials reach
    /// the panel as an unreachable panel.
    /// </summary>
    [Theory]
    [InlineData(ContaboFailure.AccessDenied, PanelRefusalReason.UnreachablePanel)]
    [InlineData(ContaboFailure.PaymentRequired, PanelRefusalReason.PaymentRequired)]
    [InlineData(ContaboFailure.Rejected, PanelRefusalReason.ProviderRefused)]
    public void ToRefusal_speaks_the_panels_words(ContaboFailure failure, PanelRefusalReason expected) =>
        Assert.Equal(expected, ContaboErrors.ToRefusal(failure));

    /// <summary>
    /// NotFound has no refusal reason. Asking for one throws a ContaboApiException of kind
    /// Unexpected instead of returning a value.
    /// </summary>
    [Fact]
    public void ToRefusal_has_no_refusal_for_a_missing_resource() =>
        Assert.Equal(ContaboApiFailureKind.Unexpected,
            Assert.Throws<ContaboApiException>(() => ContaboErrors.ToRefusal(ContaboFailure.NotFound)).Kind);

    /// <summary>
    /// Only the HTTP status is read. 429 is RateLimited, 500 and 503 are ServerError, and anything
    /// else, such as 418, is Unexpected.
    /// </summary>
    [Theory]
    [InlineData(429, ContaboApiFailureKind.RateLimited)]
    [InlineData(500, ContaboApiFailureKind.ServerError)]
    [InlineData(503, ContaboApiFailureKind.ServerError)]
    [InlineData(418, ContaboApiFailureKind.Unexpected)]
    public void KindOf_reads_a_status_on_its_own(int status, ContaboApiFailureKind expected) =>
        Assert.Equal(expected, ContaboErrors.KindOf((HttpStatusCode)status));

    /// <summary>
    /// A reference must be plain ASCII digits naming a value from 1 to long.MaxValue. One past the
    /// maximum, zero, a sign, a leading space, a non-ASCII digit, empty text and null all give
    /// null.
    /// </summary>
    [Theory]
    [InlineData("42", 42L)]
    [InlineData("9223372036854775807", long.MaxValue)]
    [InlineData("9223372036854775808", null)]
    [InlineData("12345678901234567890", null)]
    [InlineData("0", null)]
    [InlineData("-4", null)]
    [InlineData(" 4", null)]
    [InlineData("٤", null)]
    [InlineData("", null)]
    [InlineData(null, null)]
    public void References_name_a_positive_64_bit_id_in_plain_digits(string? reference, long? expected) =>
        Assert.Equal(expected, ContaboReferences.Parse(reference));

    /// <summary>
    /// Null or blank text means the 1-month default, and outer space is trimmed. Only 1, 12 or 24
    /// pass. A leading sign, or a number too large for int, gives null rather than throwing.
    /// </summary>
    [Theory]
    [InlineData(null, 1)]
    [InlineData("  ", 1)]
    [InlineData(" 12 ", 12)]
    [InlineData("24", 24)]
    [InlineData("6", null)]
    [InlineData("+12", null)]
    [InlineData("99999999999", null)]
    public void Periods_are_1_12_or_24_months_defaulting_to_1(string? text, int? expected) =>
        Assert.Equal(expected, ContaboPeriods.Parse(text));

    /// <summary>
    /// A valid name is non-empty, with no leading or trailing whitespace and no control character
    /// such as a tab anywhere in it.
    /// </summary>
    [Theory]
    [InlineData("web-1", true)]
    [InlineData("", false)]
    [InlineData(null, false)]
    [InlineData(" web", false)]
    [InlineData("web ", false)]
    [InlineData("we\tb", false)]
    public void Names_have_no_outer_space_or_control_characters(string? name, bool expected) =>
        Assert.Equal(expected, ContaboNames.IsValid(name));

    /// <summary>
    /// 255 characters is the longest name accepted.
    /// </summary>
    [Fact]
    public void Names_stop_at_255_characters()
    {
        Assert.True(ContaboNames.IsValid(new string('a', 255)));
        Assert.False(ContaboNames.IsValid(new string('a', 256)));
    }

    /// <summary>
    /// Only the hyphenated 36-character form passes. The same GUID without hyphens or in braces
    /// fails, as does any text that is not a GUID.
    /// </summary>
    [Theory]
    [InlineData("6f1c2a8e-3b4d-4c5e-9f60-7a8b9c0d1e2f", true)]
    [InlineData("6f1c2a8e3b4d4c5e9f607a8b9c0d1e2f", false)]
    [InlineData("{6f1c2a8e-3b4d-4c5e-9f60-7a8b9c0d1e2f}", false)]
    [InlineData("ubuntu", false)]
    public void Image_ids_are_D_format_guids(string imageId, bool expected) =>
        Assert.Equal(expected, ContaboImageIds.IsWellFormed(imageId));

    /// <summary>
    /// Product ids match the known list case-sensitively, so lower case and an unlisted id such as
    /// V1 are unknown.
    /// </summary>
    [Theory]
    [InlineData("V153", true)]
    [InlineData("v153", false)]
    [InlineData("V1", false)]
    [InlineData(null, false)]
    public void Plans_are_known_by_exact_product_id(string? productId, bool expected) =>
        Assert.Equal(expected, ContaboPlans.IsKnown(productId));

    /// <summary>
    /// Status words are case-sensitive, and unknown words give null. The suspended flag turns only
    /// stopped into Suspended, so a flagged instance that is running still shows On.
    /// </summary>
    [Theory]
    [InlineData("running", false, VirtualServerPowerState.On)]
    [InlineData("rescue", false, VirtualServerPowerState.On)]
    [InlineData("running", true, VirtualServerPowerState.On)]
    [InlineData("stopped", false, VirtualServerPowerState.Off)]
    [InlineData("stopped", true, VirtualServerPowerState.Suspended)]
    [InlineData("installing", false, VirtualServerPowerState.Provisioning)]
    [InlineData("reset_password", false, VirtualServerPowerState.Provisioning)]
    [InlineData("error", false, null)]
    [InlineData("Running", false, null)]
    [InlineData(null, false, null)]
    public void Statuses_read_as_the_power_state_a_service_page_shows(string? word, bool suspended, VirtualServerPowerState? expected) =>
        Assert.Equal(expected, ContaboInstanceStatuses.ToPowerState(ContaboInstanceStatuses.Parse(word), suspended));

    /// <summary>
    /// Multiplies by 1,048,576, so 1.5 MB gives 1,572,864 bytes. Negative, NaN, infinite or missing
    /// sizes give null.
    /// </summary>
    [Theory]
    [InlineData(1.5, 1_572_864L)]
    [InlineData(0.0, 0L)]
    [InlineData(-1.0, null)]
    [InlineData(double.NaN, null)]
    [InlineData(double.PositiveInfinity, null)]
    [InlineData(null, null)]
    public void Sizes_turn_megabytes_into_bytes(double? megabytes, long? expected) =>
        Assert.Equal(expected, ContaboSizes.FromMegabytes(megabytes));

    /// <summary>
    /// The OS type is compared ignoring case: any casing of Windows gets Administrator, and Linux
    /// gets Root.
    /// </summary>
    [Theory]
    [InlineData("Windows", ContaboDefaultUsers.Administrator)]
    [InlineData("WINDOWS", ContaboDefaultUsers.Administrator)]
    [InlineData("Linux", ContaboDefaultUsers.Root)]
    public void The_default_user_follows_the_images_os(string osType, string expected) =>
        Assert.Equal(expected, ContaboDefaultUsers.For(osType));

    /// <summary>
    /// The instance id is part of the key, so each instance's mark is stored under its own key.
    /// </summary>
    [Fact]
    public void Mark_keys_are_kept_per_instance() =>
        Assert.Equal("instance:42:suspended", ContaboMarkKeys.For(42, ContaboMark.Suspended));
}
