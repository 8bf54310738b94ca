/*
 * UserFacingText: the hint picked by exception type, and Message's first-hit order.
 */
using System.Xml;
using OaPlatform.Desktop;

namespace OaPlatform.Tests;

public class UserFacingTextTests
{
    [Fact]
    public void CatalogFailureByExceptionType()
    {
        // Hints are chosen by exception type, and only the prefix is checked. XmlException and
        // InvalidDataException share one hint. InvalidOperationException is split again by its
        // message, and an unmatched type such as ArgumentException gets the generic hint.
        Assert.StartsWith("มือถือไม่ตอบสนองทันเวลา", UserFacingText.CatalogFailure(new TimeoutException()));
        Assert.StartsWith("อ่านหน้าจอมือถือไม่ได้", UserFacingText.CatalogFailure(new IOException("adb failed")));
        Assert.StartsWith("อ่านข้อมูลหน้าจอไม่ได้", UserFacingText.CatalogFailure(new InvalidDataException()));
        Assert.StartsWith("อ่านข้อมูลหน้าจอไม่ได้", UserFacingText.CatalogFailure(new XmlException()));
        Assert.StartsWith("พบปุ่มหรือรายการไม่ครบ", UserFacingText.CatalogFailure(new InvalidOperationException("Target missing or ambiguous: x")));
        Assert.StartsWith("เชื่อมต่อมือถือไม่สำเร็จ", UserFacingText.CatalogFailure(new InvalidOperationException("scrcpy exited")));
        Assert.StartsWith("เกิดข้อผิดพลาดขณะอ่านรายชื่อ", UserFacingText.CatalogFailure(new ArgumentException("x")));
    }

    /// <summary>
    /// Each expected hint must begin the result, so more text may follow. Text that matches
    /// nothing, like "plain text", comes back starting with itself.
    /// </summary>
    [Theory]
    [InlineData("ADB profile missing", "เชื่อมต่อมือถือไม่สำเร็จ")]
    [InlineData("profile lacks เวอร์ชัน LINE 9.9", "LINE รุ่นนี้ยังไม่รองรับ")]
    [InlineData("ครบขั้นตอนที่กำหนดในโปรไฟล์", "ทำงานครบแล้ว")]
    [InlineData("Calibration failed", "ยังไม่พร้อมทำงานอัตโนมัติ")]
    [InlineData("plain text", "plain text")]
    public void MessageFirstHitWins(string message, string hint) => Assert.StartsWith(hint, UserFacingText.Message(message));
}
