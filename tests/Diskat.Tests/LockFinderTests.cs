/*
 * IsInUseError reads the Win32 code in HResult's low bits: 32, and 0x80070021 (low word 33), count
 * as in use, but 5 and exceptions that are not IOException do not.
 */
using Diskat.Core;
using Xunit;

namespace Diskat.Tests;

public class LockFinderTests
{
    [Fact]
    public void IsInUseError_reads_the_win32_code_in_the_low_bits()
    {
        Assert.True(LockFinder.IsInUseError(new IOException("sharing", 32)));
        Assert.True(LockFinder.IsInUseError(new IOException("lock", unchecked((int)0x80070021))));
        Assert.False(LockFinder.IsInUseError(new IOException("denied", 5)));
        Assert.False(LockFinder.IsInUseError(new UnauthorizedAccessException()));
    }
}
