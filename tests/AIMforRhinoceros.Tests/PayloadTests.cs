using System;
using System.IO;
using Welrolio.Runtime.Windows;
using Xunit;

namespace AIMforRhinoceros.Tests
{
    public class PayloadTests
    {
        internal static byte[] Png(int width, int height)
        {
            var data = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52,
                0, 0, 0, 0, 0, 0, 0, 0, 8, 6, 0, 0, 0 };
            data[16] = (byte)(width >> 24); data[17] = (byte)(width >> 16); data[18] = (byte)(width >> 8); data[19] = (byte)width;
            data[20] = (byte)(height >> 24); data[21] = (byte)(height >> 16); data[22] = (byte)(height >> 8); data[23] = (byte)height;
            return data;
        }

        private static byte[] Jpeg(int width, int height) => new byte[]
        {
            0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x04, 0x4A, 0x46, 0xFF, 0xC0, 0x00, 0x0B, 0x08,
            (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 0x01, 0x01, 0x11, 0x00, 0xFF, 0xD9
        };

        [Fact]
        public void Base64PayloadIsTakenWithOrWithoutADataUriHeader()
        {
            Assert.Equal("AQID", BridgePayloadPolicy.GetBase64Payload("data:image/png;base64,AQID", 3));
            Assert.Equal("AQI=", BridgePayloadPolicy.GetBase64Payload("AQI=", 2));
            var segment = BridgePayloadPolicy.GetBase64PayloadSegment("data:model/gltf+json;base64,AQ==", 1);
            Assert.Equal(28, segment.Offset);
            Assert.Equal(4, segment.Length);
        }

        [Theory]
        [InlineData("", typeof(FormatException))]
        [InlineData("data:image/png;base64,", typeof(FormatException))]
        [InlineData("AQI", typeof(FormatException))]
        [InlineData("AQ-D", typeof(FormatException))]
        [InlineData("A=ID", typeof(FormatException))]
        [InlineData("AQIDBA==", typeof(ArgumentException))]
        public void Base64PayloadRefusesBadLengthCharactersPaddingAndSize(string value, Type expected)
        {
            Assert.Throws(expected, () => BridgePayloadPolicy.GetBase64Payload(value, 3));
        }

        [Fact]
        public void ImageDimensionsAreReadFromPngAndJpeg()
        {
            BridgePayloadPolicy.ValidateImageDimensions(Png(640, 480), "png");
            BridgePayloadPolicy.ValidateImageDimensions(Jpeg(640, 480), "jpg");
            BridgePayloadPolicy.ValidateImageDimensions(Png(8192, 4096));
            BridgePayloadPolicy.ValidateImageDimensions(Jpeg(1, 1));
        }

        [Fact]
        public void ImageDimensionsRefuseOversizedTruncatedAndForeignData()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => BridgePayloadPolicy.ValidateImageDimensions(Png(8193, 1), "png"));
            Assert.Throws<ArgumentOutOfRangeException>(() => BridgePayloadPolicy.ValidateImageDimensions(Png(0, 10)));
            Assert.Throws<ArgumentOutOfRangeException>(() => BridgePayloadPolicy.ValidateImageDimensions(Jpeg(8192, 8192), "jpeg"));
            Assert.Throws<FormatException>(() => BridgePayloadPolicy.ValidateImageDimensions(new byte[10], "png"));
            Assert.Throws<FormatException>(() => BridgePayloadPolicy.ValidateImageDimensions(Png(1, 1), "jpeg"));
            Assert.Throws<FormatException>(() => BridgePayloadPolicy.ValidateImageDimensions(new byte[] { 0xFF, 0xD8, 0xFF, 0xDA, 0, 2 }));
            Assert.Throws<FormatException>(() => BridgePayloadPolicy.ValidateImageDimensions(Png(1, 1), "gif"));
            Assert.Throws<FormatException>(() => BridgePayloadPolicy.ValidateImageDimensions(new byte[] { 0x47, 0x49, 0x46, 0x38 }));
        }

        [Fact]
        public void SnapshotDimensionsAndPaginationStayInRange()
        {
            BridgePayloadPolicy.ValidateSnapshotDimensions(4096, 4096);
            Assert.Throws<ArgumentOutOfRangeException>(() => BridgePayloadPolicy.ValidateSnapshotDimensions(0, 100));
            Assert.Throws<ArgumentOutOfRangeException>(() => BridgePayloadPolicy.ValidateSnapshotDimensions(8193, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => BridgePayloadPolicy.ValidateSnapshotDimensions(8192, 4097));
            BridgePayloadPolicy.ValidatePagination(1, 100);
            Assert.Throws<ArgumentOutOfRangeException>(() => BridgePayloadPolicy.ValidatePagination(0, 10));
            Assert.Throws<ArgumentOutOfRangeException>(() => BridgePayloadPolicy.ValidatePagination(1, 101));
        }

        [Fact]
        public void ReadBoundedBytesStopsOverTheLimit()
        {
            Assert.Equal(new byte[] { 1, 2, 3 }, BridgePayloadPolicy.ReadBoundedBytes(new MemoryStream(new byte[] { 1, 2, 3 }), 3));
            Assert.Throws<ArgumentException>(() => BridgePayloadPolicy.ReadBoundedBytes(new MemoryStream(new byte[4]), 3));
            Assert.Throws<ArgumentOutOfRangeException>(() => BridgePayloadPolicy.ReadBoundedBytes(new MemoryStream(), 0));
        }
    }
}
