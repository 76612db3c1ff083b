using System;
using System.Threading.Tasks;
using Godot;

namespace Zalteno.Core.Client;

// The panorama's pure half: the six faces' yaw-only preset bases, the cubemap ->
// equirectangular resample and the photosphere XMP payload. Zero scene state, so the
// headless unit tests pin the projections.
public static class PanoramaStitcher
{
	public const int FaceFront = 0; // -Z
	public const int FaceBack = 1;  // +Z
	public const int FaceRight = 2; // +X
	public const int FaceLeft = 3;  // -X
	public const int FaceUp = 4;    // +Y
	public const int FaceDown = 5;  // -Y

	// LookingAt's -Z is exactly the face's direction; the forward is flattened to the
	// horizontal, so every face has zero roll.
	public static Basis FaceBasis(int face, Vector3 forward)
	{
		forward.Y = 0f; // faces are yaw-only: no cursor pitch
		// Looking straight up or down leaves no horizontal forward; world forward stands in.
		forward = forward.LengthSquared() < 0.0001f ? Vector3.Forward : forward.Normalized();
		var right = (forward.Cross(Vector3.Up)).Normalized(); // face-right = forward x up
		return face switch
		{
			FaceBack => Basis.LookingAt(-forward, Vector3.Up),
			FaceRight => Basis.LookingAt(right, Vector3.Up),
			FaceLeft => Basis.LookingAt(-right, Vector3.Up),
			FaceUp => Basis.LookingAt(Vector3.Up, -forward),
			FaceDown => Basis.LookingAt(Vector3.Down, forward),
			_ => Basis.LookingAt(forward, Vector3.Up), // FaceFront and the default
		};
	}

	// Resample six square cubemap faces into an RGB8 equirectangular image twice as
	// wide as tall (default height: twice the face size, clamped to 1024..4096).
	public static Image Stitch(Image[] faces, int targetHeight = 0)
	{
		// Only the first six faces are read; all must share faces[0]'s square size, or sampling
		// indexes the wrong texels.
		if (faces == null || faces.Length < 6)
		{
			throw new ArgumentException("PanoramaStitcher requires exactly 6 cubemap face images.", nameof(faces));
		}
		var faceSize = faces[0].GetWidth();

		// extract face buffers, converting only faces not already RGB8
		var faceBuffers = new byte[6][];
		for (var i = 0; i < 6; i++)
		{
			var face = faces[i];
			if (face.GetFormat() != Image.Format.Rgb8)
			{
				// Duplicate before converting so the caller's images are not changed.
				face = (Image)face.Duplicate();
				face.Convert(Image.Format.Rgb8);
			}
			faceBuffers[i] = face.GetData();
		}

		// Example: 512-pixel faces give a 1024 by 2048 panorama; 4096 faces still cap at 4096
		// high.
		var panoHeight = targetHeight > 0 ? targetHeight : Math.Clamp(faceSize * 2, 1024, 4096);
		var panoWidth = panoHeight * 2;
		var panoBytes = new byte[panoWidth * panoHeight * 3];

		// rows resample in parallel
		Parallel.For(0, panoHeight, y =>
		{
			// sampled at the pixel centre: v / height, 0 at top, 1 at bottom
			var v = (y + 0.5f) / panoHeight;
			var theta = (0.5f - v) * Mathf.Pi; // latitude from +pi/2 (top) to -pi/2 (bottom)
			var cosTheta = MathF.Cos(theta);
			var sinTheta = MathF.Sin(theta);

			var rowOffset = y * panoWidth * 3;
			for (var x = 0; x < panoWidth; x++)
			{
				// u / width, 0 at left, 1 at right
				var u = (x + 0.5f) / panoWidth;
				var longitude = (u - 0.5f) * Mathf.Tau; // from -pi to pi, 0 at the front face

				// Outward ray for this pixel
				var rx = cosTheta * MathF.Sin(longitude);
				var ry = sinTheta;
				// Minus Z so longitude 0 looks down -Z, the front face, matching the -Z preset.
				var rz = -cosTheta * MathF.Cos(longitude);

				MapRayToFace(rx, ry, rz, out var faceIndex, out var uf, out var vf);

				SampleBilinearRgb(faceBuffers[faceIndex], faceSize, uf, vf, out var r, out var g, out var b);

				var idx = rowOffset + x * 3;
				panoBytes[idx] = r;
				panoBytes[idx + 1] = g;
				panoBytes[idx + 2] = b;
			}
		});

		return Image.CreateFromData(panoWidth, panoHeight, false, Image.Format.Rgb8, panoBytes);
	}

	// The cube face a direction hits and its face-plane coordinates (each in [-1, 1]; v down).
	public static void MapRayToFace(
		float x, float y, float z,
		out int faceIndex, out float uf, out float vf)
	{
		var ax = MathF.Abs(x);
		var ay = MathF.Abs(y);
		var az = MathF.Abs(z);

		// The largest absolute component picks the face; ties go to Z first, then X, so every
		// direction gets exactly one face.
		if (az >= ax && az >= ay)
		{
			if (z < 0) // forward
			{
				faceIndex = FaceFront;
				// Dividing by the dominant component projects onto the face plane, keeping both
				// coordinates in [-1, 1].
				var scale = 1.0f / -z;
				uf = x * scale;
				vf = -y * scale;
			}
			else // backward
			{
				faceIndex = FaceBack;
				var scale = 1.0f / z;
				uf = -x * scale;
				vf = -y * scale;
			}
		}
		else if (ax >= ay && ax >= az)
		{
			if (x > 0) // right
			{
				faceIndex = FaceRight;
				var scale = 1.0f / x;
				uf = z * scale;
				vf = -y * scale;
			}
			else // left
			{
				faceIndex = FaceLeft;
				var scale = 1.0f / -x;
				uf = -z * scale;
				vf = -y * scale;
			}
		}
		else
		{
			if (y > 0) // up
			{
				faceIndex = FaceUp;
				var scale = 1.0f / y;
				uf = x * scale;
				vf = -z * scale;
			}
			else // down
			{
				faceIndex = FaceDown;
				var scale = 1.0f / -y;
				uf = x * scale;
				vf = z * scale;
			}
		}
	}

	// Bilinear sample of an RGB8 face buffer; uf, vf are the face-plane coordinates
	// MapRayToFace returns (each in [-1, 1]; v down). Samples the four texel centres the
	// continuous coordinate falls between and interpolates the stored bytes directly.
	private static void SampleBilinearRgb(
		byte[] buffer, int size, float uf, float vf,
		out byte r, out byte g, out byte b)
	{
		// Maps -1..1 onto texel centres 0..size-1, so edges sample the outermost texels without
		// reading past them.
		var fx = ((uf + 1f) * 0.5f) * (size - 1);
		var fy = ((vf + 1f) * 0.5f) * (size - 1);

		var x0 = (int)MathF.Floor(fx);
		var y0 = (int)MathF.Floor(fy);

		// Clamp positions to bounds
		if (x0 < 0) x0 = 0;
		else if (x0 >= size) x0 = size - 1;
		if (y0 < 0) y0 = 0;
		else if (y0 >= size) y0 = size - 1;

		var x1 = x0 + 1;
		var y1 = y0 + 1;
		// At the far edge the second texel is the same as the first, and its weight falls on a
		// repeat.
		if (x1 >= size) x1 = size - 1;
		if (y1 >= size) y1 = size - 1;

		var dx = fx - x0;
		var dy = fy - y0;
		if (dx < 0f) dx = 0f; else if (dx > 1f) dx = 1f;
		if (dy < 0f) dy = 0f; else if (dy > 1f) dy = 1f;

		var w00 = (1f - dx) * (1f - dy);
		var w10 = dx * (1f - dy);
		var w01 = (1f - dx) * dy;
		var w11 = dx * dy;

		var idx00 = (y0 * size + x0) * 3;
		var idx10 = (y0 * size + x1) * 3;
		var idx01 = (y1 * size + x0) * 3;
		var idx11 = (y1 * size + x1) * 3;

		// Adding 0.5 before the cast rounds to nearest; the weights sum to 1, so the result stays
		// within 0..255.
		r = (byte)(buffer[idx00] * w00 + buffer[idx10] * w10 + buffer[idx01] * w01 + buffer[idx11] * w11 + 0.5f);
		g = (byte)(buffer[idx00 + 1] * w00 + buffer[idx10 + 1] * w10 + buffer[idx01 + 1] * w01 + buffer[idx11 + 1] * w11 + 0.5f);
		b = (byte)(buffer[idx00 + 2] * w00 + buffer[idx10 + 2] * w10 + buffer[idx01 + 2] * w01 + buffer[idx11 + 2] * w11 + 0.5f);
	}

	// Photosphere XMP Injection: inserts a GPano XMP iTXt chunk right after IHDR so
	// panorama viewers open the PNG as an equirectangular 360 photo.
	public static byte[] InjectPhotosphereXmp(byte[] pngBytes, int panoWidth, int panoHeight)
	{
		ReadOnlySpan<byte> pngSig = [137, 80, 78, 71, 13, 10, 26, 10];
		// Anything not a PNG, or too short to hold the signature and IHDR, is returned unchanged.
		if (pngBytes.Length < 33 || !pngBytes.AsSpan(0, 8).SequenceEqual(pngSig))
		{
			return pngBytes;
		}

		// signature(8) + IHDR length(4) + type(4) + data(13) + CRC(4) = 33 bytes.
		var iEnd = 33;
		if (pngBytes.Length < iEnd)
		{
			return pngBytes;
		}

		// Construct XMP payload
		var xmp = "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\" x:xmptk=\"Adobe XMP Core 5.1.0-jc003\">\n" +
				  "  <rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">\n" +
				  "    <rdf:Description rdf:about=\"\"\n" +
				  "        xmlns:GPano=\"http://ns.google.com/photos/1.0/panorama/\">\n" +
				  "      <GPano:UsePanoramaViewer>True</GPano:UsePanoramaViewer>\n" +
				  "      <GPano:CaptureSoftware>Zalteno</GPano:CaptureSoftware>\n" +
				  "      <GPano:ProjectionType>equirectangular</GPano:ProjectionType>\n" +
				  "      <GPano:PoseHeadingDegrees>0.0</GPano:PoseHeadingDegrees>\n" +
				  "      <GPano:PosePitchDegrees>0.0</GPano:PosePitchDegrees>\n" +
				  "      <GPano:PoseRollDegrees>0.0</GPano:PoseRollDegrees>\n" +
				  "      <GPano:InitialViewHeadingDegrees>0.0</GPano:InitialViewHeadingDegrees>\n" +
				  "      <GPano:InitialViewPitchDegrees>0.0</GPano:InitialViewPitchDegrees>\n" +
				  "      <GPano:InitialViewRollDegrees>0.0</GPano:InitialViewRollDegrees>\n" +
				 $"      <GPano:CroppedAreaImageWidthPixels>{panoWidth}</GPano:CroppedAreaImageWidthPixels>\n" +
				 $"      <GPano:CroppedAreaImageHeightPixels>{panoHeight}</GPano:CroppedAreaImageHeightPixels>\n" +
				 $"      <GPano:FullPanoWidthPixels>{panoWidth}</GPano:FullPanoWidthPixels>\n" +
				 $"      <GPano:FullPanoHeightPixels>{panoHeight}</GPano:FullPanoHeightPixels>\n" +
				  "      <GPano:CroppedAreaLeftPixels>0</GPano:CroppedAreaLeftPixels>\n" +
				  "      <GPano:CroppedAreaTopPixels>0</GPano:CroppedAreaTopPixels>\n" +
				  "    </rdf:Description>\n" +
				  "  </rdf:RDF>\n" +
				  "</x:xmpmeta>";

		var keyword = System.Text.Encoding.ASCII.GetBytes("XML:com.adobe.xmp");
		var xmpBytes = System.Text.Encoding.UTF8.GetBytes(xmp);

		// iTXt chunk content: [keyword] [null] [compress flag 0] [compress method 0] [language 0] [translated keyword 0] [xmp payload]
		var chunkDataLength = keyword.Length + 1 + 1 + 1 + 1 + 1 + xmpBytes.Length;
		var chunkData = new byte[chunkDataLength];
		var pos = 0;
		Buffer.BlockCopy(keyword, 0, chunkData, pos, keyword.Length);
		pos += keyword.Length;
		chunkData[pos++] = 0;                                  // null separator
		chunkData[pos++] = 0;                                  // compression flag
		chunkData[pos++] = 0;                                  // compression method
		chunkData[pos++] = 0;                                  // empty language tag
		chunkData[pos++] = 0;                                  // empty translated keyword
		Buffer.BlockCopy(xmpBytes, 0, chunkData, pos, xmpBytes.Length);

		// Calculate CRC-32 of the whole chunk block (type + data)
		var chunkType = System.Text.Encoding.ASCII.GetBytes("iTXt");
		// The PNG CRC covers the chunk type and data but not the length field.
		var crc = CalculatePngCrc(chunkType, chunkData);

		// Construct the new PNG array: [Original Header & IHDR] + [New iTXt chunk] + [Rest of Image data]
		var totalLen = 8 + chunkDataLength + 4; // length(4) + type(4) + data + CRC(4)
		// The original bytes are copied whole, so every chunk after IHDR keeps its order.
		var newPng = new byte[pngBytes.Length + totalLen];

		// 1. Append original PNG header (Signature + IHDR)
		Buffer.BlockCopy(pngBytes, 0, newPng, 0, iEnd);
		var currentPos = iEnd;

		// 2. Append iTXt chunk (Big-Endian length)
		newPng[currentPos++] = (byte)((chunkDataLength >> 24) & 0xFF);
		newPng[currentPos++] = (byte)((chunkDataLength >> 16) & 0xFF);
		newPng[currentPos++] = (byte)((chunkDataLength >> 8) & 0xFF);
		newPng[currentPos++] = (byte)(chunkDataLength & 0xFF);

		Buffer.BlockCopy(chunkType, 0, newPng, currentPos, 4);
		currentPos += 4;

		Buffer.BlockCopy(chunkData, 0, newPng, currentPos, chunkDataLength);
		currentPos += chunkDataLength;

		// 3. Append CRC (Big-Endian)
		newPng[currentPos++] = (byte)((crc >> 24) & 0xFF);
		newPng[currentPos++] = (byte)((crc >> 16) & 0xFF);
		newPng[currentPos++] = (byte)((crc >> 8) & 0xFF);
		newPng[currentPos++] = (byte)(crc & 0xFF);

		// 4. Append original remainder
		Buffer.BlockCopy(pngBytes, iEnd, newPng, currentPos, pngBytes.Length - iEnd);

		return newPng;
	}

	// CRC-32 implementation matching PNG standard
	private static readonly uint[] CrcTable = InitializeCrcTable();

	private static uint[] InitializeCrcTable()
	{
		var table = new uint[256];
		for (uint n = 0; n < 256; n++)
		{
			var c = n;
			for (var k = 0; k < 8; k++)
			{
				if ((c & 1) != 0)
				{
					// Reflected CRC-32 polynomial used by PNG and zlib.
					c = 0xedb88320 ^ (c >> 1);
				}
				else
				{
					c >>= 1;
				}
			}
			table[n] = c;
		}
		return table;
	}

	private static uint CalculatePngCrc(byte[] type, byte[] data)
	{
		// Start with all bits set and invert at the end, as CRC-32 requires; type and data are run
		// as one stream.
		var crc = 0xffffffff;
		for (var i = 0; i < type.Length; i++)
		{
			crc = CrcTable[(crc ^ type[i]) & 0xFF] ^ (crc >> 8);
		}
		for (var i = 0; i < data.Length; i++)
		{
			crc = CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
		}
		return crc ^ 0xffffffff;
	}
}
