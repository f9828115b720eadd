using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MelsaRa.UnErase.Engine.FileSystems;

/// <summary>
/// NTFS file system implementation
/// </summary>
internal unsafe class NtfsPartition : PartitionBase
{
	private ulong _mftStartLcn = 0;
	private uint _mftRecordSize = 0;
	private uint _mftRecordClusters = 0;

	private NtfsBootSector? _bootSector = null;
	private bool _isInitialized = false;
	private ulong _mftEntries = 0;
	private ulong _mftEntriesFinished = 0;

	private readonly List<Run> _mftRuns = [];

	// Reusable buffer for MFT record operations. Only ever reset/modified when we are actively reading.
	private byte[]? _recordBuffer = null;
	// Prefetch buffer for batch reading MFT records. Only ever reset/modified when we are actively reading.
	private byte[]? _prefetchBuffer = null;
	private ulong _prefetchStartRecord = ulong.MaxValue;
	private ulong _prefetchEndRecord = ulong.MaxValue;
	private ulong _prefetchCount = 0;

	private uint _virtualDirNumber = 1;

	// Store parent directory reference for each record: <parentRecordNumber, parentSequence>
	// We cannot set parent here, because it could not have been found from MFT yet.
	private readonly Dictionary<ulong, (ulong parentRecordNumber, ushort parentSequence)> _parentInfo = [];

	/// <summary>
	/// Initializes a new instance of the <see cref="NtfsPartition"/> class.
	/// </summary>
	/// <param name="partitionData">Partition data containing sectors per cluster and other information gathered from the volume.</param>
	public NtfsPartition(PartitionData partitionData) : base(partitionData)
	{
		_isInitialized = false;
		_mftStartLcn = 0;
		_mftRecordSize = 0;
		_mftRecordClusters = 0;
		_mftEntries = 0;
		_mftEntriesFinished = 0;
		_mftRuns = [];
		_prefetchStartRecord = ulong.MaxValue;
		_prefetchEndRecord = ulong.MaxValue;
		_prefetchCount = 0;
		_virtualDirNumber = 1;
		_parentInfo = [];
	}

	/// <summary>
	/// Gets the file system type for this partition.
	/// </summary>
	public override FileSystemType FileSystemType => FileSystemType.NTFS;

	/// <summary>
	/// Gets the starting cluster (LCN) of the Master File Table (MFT).
	/// </summary>
	public ulong MftStartLcn => _mftStartLcn;

	/// <summary>
	/// Gets the size in bytes of a single MFT record.
	/// </summary>
	public uint MftRecordSize => _mftRecordSize;

	/// <summary>
	/// Gets the number of clusters that a single MFT record occupies.
	/// </summary>
	public uint MftRecordClusters => _mftRecordClusters;

	/// <summary>
	/// Initializes the NTFS file system by reading and validating the boot sector and loading MFT data runs.
	/// </summary>
	private bool Initialize()
	{
		if (_isInitialized)
		{
			return true;
		}

		try
		{
			// Read boot sector (first sector of the partition)
			byte[] bootSectorBuffer = new byte[_partitionData.BytesPerSector];
			if (!ReadSectors(0, 1, bootSectorBuffer))
			{
				Console.Error.WriteLine("Failed to read boot sector");
				return false;
			}

			// Parse boot sector
			_bootSector = NtfsBootSector.Parse(bootSectorBuffer);
			if (_bootSector == null)
			{
				Console.Error.WriteLine("Failed to parse boot sector");
				return false;
			}

			// Validate boot sector
			if (!CheckBootSector(_bootSector.Value))
			{
				Console.Error.WriteLine("Boot sector validation failed");
				return false;
			}

			// Extract MFT information
			_mftStartLcn = _bootSector.Value.MftStartLcn;

			int bootSectorClustersPerMftRecord = _bootSector.Value.ClustersPerMftRecord;
			uint clusterSize = _partitionData.SectorsPerCluster * _partitionData.BytesPerSector;

			// Calculate MFT record size
			if ((bootSectorClustersPerMftRecord & 0x80) != 0)
			{
				// Negative value: size = 2^(-value)
				int shift = -(sbyte)bootSectorClustersPerMftRecord;
				if (shift < 0 || shift > 31)
				{
					Console.Error.WriteLine($"Invalid MFT record size shift value: {shift}");
					return false;
				}
				// The shift is limited to 0..31 so that 1 << shift fits in an int and then a uint.
				_mftRecordSize = (uint)(1 << shift);
			}
			else
			{
				// Positive value: size = clusters * clusterSize
				_mftRecordSize = (uint)(bootSectorClustersPerMftRecord * clusterSize);
			}

			// Calculate MFT record clusters
			if (_mftRecordSize <= clusterSize)
			{
				// Records smaller than cluster: multiple records per cluster
				_mftRecordClusters = 1;
			}
			else
			{
				// Records larger than cluster: multiple clusters per record
				_mftRecordClusters = _mftRecordSize / clusterSize;
				// A record larger than a cluster must span a whole number of clusters, because
				// reads and prefetches work in whole clusters.
				if (_mftRecordSize % clusterSize != 0)
				{
					Console.Error.WriteLine("MFT record size is not aligned to cluster boundary");
					return false;
				}
			}

			// Set before LoadMftRuns, because ReadMftRecord0 and the prefetch it triggers use the
			// record size and cluster count worked out above. If loading fails, the flag stays
			// true and later Initialize calls return true without retrying.
			_isInitialized = true;

			// Load MFT data runs
			if (!LoadMftRuns())
			{
				Console.Error.WriteLine("Failed to load MFT runs");
				return false;
			}

			return true;
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine($"Exception during NTFS initialization: {ex.Message}");
			return false;
		}
	}

	/// <summary>
	/// Checks the boot sector for validity.
	/// </summary>
	/// <param name="bootSector">Boot sector data to validate.</param>
	private bool CheckBootSector(NtfsBootSector bootSector)
	{
		// Get partition sector information for comparison
		uint partitionBytesPerSector = _partitionData.BytesPerSector;
		uint partitionSectorsPerCluster = _partitionData.SectorsPerCluster;
		ulong partitionTotalSectors = _partitionData.TotalSectors;

		// The partition may start in the middle of the volume (e.g., \Device\Harddisk0\Partition1),
		// so we don't check if the partition start sector is 0

		// Validate bytes per sector
		if (bootSector.BytesPerSector != partitionBytesPerSector)
		{
			Console.Error.WriteLine($"Boot sector BytesPerSector mismatch: {bootSector.BytesPerSector} != {partitionBytesPerSector}");
			return false;
		}

		// Validate sectors per cluster
		if (partitionSectorsPerCluster > 1 && bootSector.SectorsPerCluster != partitionSectorsPerCluster)
		{
			Console.Error.WriteLine($"Boot sector SectorsPerCluster mismatch: {bootSector.SectorsPerCluster} != {partitionSectorsPerCluster}");
			return false;
		}

		// Validate jump instruction
		if (bootSector.JmpBoot == null || bootSector.JmpBoot.Length < 1)
		{
			Console.Error.WriteLine("Boot sector JmpBoot is null or empty");
			return false;
		}

		if (bootSector.JmpBoot[0] != 0xEB && bootSector.JmpBoot[0] != 0xE9 && bootSector.JmpBoot[0] != 0x49)
		{
			Console.Error.WriteLine($"Invalid jump instruction: 0x{bootSector.JmpBoot[0]:X2}");
			return false;
		}

		// Validate OEM name (should be "NTFS    " or similar)
		string oemName = bootSector.GetOemName();
		if (!oemName.StartsWith("NTFS", StringComparison.OrdinalIgnoreCase))
		{
			Console.Error.WriteLine($"Invalid OEM name: '{oemName}'");
			return false;
		}

		// Validate fields that must be zero for NTFS
		if (bootSector.ReservedSectors != 0)
		{
			Console.Error.WriteLine($"ReservedSectors must be 0, got {bootSector.ReservedSectors}");
			return false;
		}

		if (bootSector.NumberOfFATs != 0)
		{
			Console.Error.WriteLine($"NumberOfFATs must be 0, got {bootSector.NumberOfFATs}");
			return false;
		}

		if (bootSector.TotalSectors16 != 0)
		{
			Console.Error.WriteLine($"TotalSectors16 must be 0, got {bootSector.TotalSectors16}");
			return false;
		}

		if (bootSector.TotalSectors32 != 0)
		{
			Console.Error.WriteLine($"TotalSectors32 must be 0, got {bootSector.TotalSectors32}");
			return false;
		}

		return true;
	}

	/// <summary>
	/// Loads the data runs from the MFT (Master File Table) DATA attribute.
	/// </summary>
	private bool LoadMftRuns()
	{
		try
		{
			// Allocate buffer for MFT record
			_recordBuffer = new byte[_mftRecordSize];

			// Read MFT record 0
			if (!ReadMftRecord0())
			{
				Console.Error.WriteLine("Failed to read MFT record 0");
				return false;
			}

			// Parse record header
			MftRecordHeader header;
			fixed (byte* pRecordBuffer = _recordBuffer)
			{
				header = Marshal.PtrToStructure<MftRecordHeader>((IntPtr)pRecordBuffer);
			}

			if (header.Magic != MftRecordHeader.MAGIC_FILE)
			{
				Console.Error.WriteLine($"Invalid MFT record magic: 0x{header.Magic:X8}");
				return false;
			}

			// Find DATA attribute (type 0x80)
			int offset = header.OffsetFirstAttribute;
			// Walks attributes by their declared length. A zero length would loop forever here,
			// unlike the checked walk in ParseMftRecordAttributes.
			while (offset < _recordBuffer.Length)
			{
				AttributeHeader attrHeader;
				fixed (byte* pRecordBuffer = &_recordBuffer[offset])
				{
					attrHeader = Marshal.PtrToStructure<AttributeHeader>((IntPtr)pRecordBuffer);
				}

				if (attrHeader.Type == AttributeHeader.TYPE_END)
				{
					break; // End of attributes
				}

				if (attrHeader.Type == AttributeHeader.TYPE_DATA) // DATA attribute
				{
					if (attrHeader.NonResident == 0)
					{
						// Resident attribute - MFT shouldn't be resident
						Console.Error.WriteLine("MFT DATA attribute is resident (unexpected)");
						return false;
					}
					else
					{
						// Non-resident attribute
						NonResidentAttributeInfo nonResidentInfo;
						fixed (byte* pAttrBuffer = &_recordBuffer[offset + Marshal.SizeOf<AttributeHeader>()])
						{
							nonResidentInfo = Marshal.PtrToStructure<NonResidentAttributeInfo>((IntPtr)pAttrBuffer);
						}

						// Calculate MFT entries
						_mftEntries = nonResidentInfo.AllocatedAttributeSize / _mftRecordSize;

						// Parse data runs
						int runOffset = offset + nonResidentInfo.OffsetDataRuns;
						if (!ParseDataRuns(_recordBuffer, runOffset, _mftRuns))
						{
							Console.Error.WriteLine("Failed to parse MFT data runs");
							return false;
						}

						// Setup prefetch buffer
						_prefetchCount = _mftRecordClusters > 1 ? 1024 : (_partitionData.SectorsPerCluster * _partitionData.BytesPerSector) / _mftRecordSize;
						// Rounds the per-cluster record count down to a divisor-multiple of 1024,
						// so every batch is a whole number of clusters. Example: 4096-byte
						// clusters and 1024-byte records give 4 per cluster, then (1024 / 4) * 4 =
						// 1024 records in a 4 MiB buffer. With 4096-byte records, 1024 is kept as
						// is.
						_prefetchCount = (1024 / _prefetchCount) * _prefetchCount; // Align to cluster.
						_prefetchBuffer = new byte[_prefetchCount * _mftRecordSize];

						if (!PrefetchMftRecords(0, _prefetchCount))
						{
							Console.Error.WriteLine("Failed to prefetch initial MFT records");
							return false;
						}

						return true;
					}
				}

				offset += (int)attrHeader.Length;
			}

			Console.Error.WriteLine("DATA attribute not found in MFT record 0");
			return false;
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine($"Exception in LoadMftRuns: {ex.Message}");
			return false;
		}
	}

	/// <summary>
	/// Parses NTFS data runs from a buffer.
	/// </summary>
	/// <param name="buffer">Buffer containing data run encoded bytes.</param>
	/// <param name="offset">Offset into the buffer where data runs start.</param>
	/// <param name="runs">List to populate with parsed runs.</param>
	/// <param name="isCompressed">Whether the attribute is compressed.</param>
	/// <param name="isSparse">Whether the attribute is sparse.</param>
	private bool ParseDataRuns(byte[] buffer, int offset, List<Run> runs, bool isCompressed = false, bool isSparse = false)
	{
		try
		{
			ulong prevDataRunStart = 0;
			ulong prevLCN = 0;
			ulong vcn = 0;
			bool first = true;

			while (offset < buffer.Length)
			{
				// End marker
				if (buffer[offset] == 0)
				{
					break;
				}

				// Parse header byte: (4-bit offset size | 4-bit length size)
				DataRunHeader dataRun = new() { Value = buffer[offset] };
				int lengthBytes = dataRun.LengthBytes;
				int offsetBytes = dataRun.OffsetBytes;

				// A length of up to 8 bytes and an offset of up to 8 bytes is the most a ulong or
				// long can hold. A zero length byte count would give an empty run with no meaning.
				if (lengthBytes == 0 || lengthBytes > 8 || offsetBytes > 8)
				{
					Console.Error.WriteLine($"Invalid data run header: 0x{buffer[offset]:X2}");
					return false;
				}

				offset++;

				// Parse length (unsigned, little-endian)
				ulong length = 0;
				for (int i = 0; i < lengthBytes; i++)
				{
					if (offset >= buffer.Length) return false;
					length |= (ulong)buffer[offset++] << (i * 8);
				}

				// Parse offset (signed, little-endian)
				bool isSparseRun = false;
				if (offsetBytes == 0)
				{
					// Sparse run (no physical location)
					isSparseRun = true;
					// A sparse run has no LCN, but the next run's offset is still relative to the
					// last real LCN. That value is saved here and restored after the run is added.
					prevLCN = prevDataRunStart;
					prevDataRunStart = 0;
				}
				else if (offsetBytes == 1 && offset < buffer.Length && buffer[offset] == 0xFF && (first || isCompressed || isSparse))
				{
					// Police Run: 0x01 0xFF (NTFS-3G Way)
					isSparseRun = true;
					prevLCN = prevDataRunStart;
					prevDataRunStart = 0;
					offset += offsetBytes;
				}
				else
				{
					// Normal run with physical location
					long offsetValue = 0;
					for (int i = 0; i < offsetBytes; i++)
					{
						if (offset >= buffer.Length) return false;
						offsetValue |= (long)buffer[offset++] << (i * 8);
					}

					// Sign extend if most significant byte has sign bit set
					if ((offsetValue & (1L << (offsetBytes * 8 - 1))) != 0)
					{
						offsetValue |= (long)(0xFFFFFFFFFFFFFFFF << (offsetBytes * 8));
					}

					prevDataRunStart += (ulong)offsetValue;
				}

				// Create run entry
				Run run = new()
				{
					Vcn = vcn,
					Start = isSparseRun ? 0 : prevDataRunStart,
					Count = length,
					IsSparse = isSparseRun,
					IsCompressed = isCompressed
				};

				runs.Add(run);
				vcn += length;
				first = false;

				// Reset prevDataRunStart to prevLCN for sparse runs
				if (isSparseRun)
				{
					prevDataRunStart = prevLCN;
				}
			}

			return true;
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine($"Exception in ParseDataRuns: {ex.Message}");
			return false;
		}
	}

	/// <summary>
	/// Reads MFT record number 0 from disk using the initially loaded MFT data runs.
	/// Handles multi-cluster MFT records and applies NTFS fixup.
	/// </summary>
	private bool ReadMftRecord0()
	{
		try
		{
			if (_recordBuffer == null)
			{
				return false;
			}

			// Record 0 starts at the first cluster of the MFT
			ulong start = _mftStartLcn * _partitionData.SectorsPerCluster;

			if (_mftRecordClusters > 1)
			{
				// Multi-cluster record: read directly into buffer
				uint sectorCount = _mftRecordClusters * _partitionData.SectorsPerCluster;
				if (!ReadSectors(start, sectorCount, _recordBuffer))
				{
					return false;
				}
			}
			else
			{
				// Small record: read cluster, copy the bytes we need
				uint clusterSize = _partitionData.SectorsPerCluster * _partitionData.BytesPerSector;
				byte[] clusterBuffer = new byte[clusterSize];

				if (!ReadSectors(start, _partitionData.SectorsPerCluster, clusterBuffer))
				{
					return false;
				}

				// Copy the record bytes
				Array.Copy(clusterBuffer, 0, _recordBuffer, 0, (int)_mftRecordSize);
			}

			// Apply fixup
			return ApplyFixup(_recordBuffer);
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine($"Exception in ReadMftRecord0: {ex.Message}");
			return false;
		}
	}

	/// <summary>
	/// Reads an MFT record from disk using the initially loaded MFT data runs and handles multi-cluster records and applies fixup.
	/// </summary>
	/// <param name="recordNumber">Zero-based MFT record index to read.</param>
	private bool ReadMftRecord(ulong recordNumber)
	{
		try
		{
			if (_recordBuffer == null)
			{
				return false;
			}

			// Calculate which VCN this record is in
			ulong byteInMft = recordNumber * _mftRecordSize;
			uint clusterSize = _partitionData.SectorsPerCluster * _partitionData.BytesPerSector;
			ulong targetVcn = byteInMft / clusterSize;
			ulong byteInCluster = byteInMft % clusterSize;

			// Find which MFT run contains this VCN
			foreach (var run in _mftRuns)
			{
				// Only the record's first cluster is looked up. A multi-cluster record that
				// crosses into the next run would be read from adjacent LCNs, not from that run.
				if (targetVcn >= run.Vcn && targetVcn < run.Vcn + run.Count)
				{
					// Found the run containing our record
					ulong vcnOffsetInRun = targetVcn - run.Vcn;
					ulong lcn = run.Start + vcnOffsetInRun;

					// Calculate sectors to read
					ulong start = lcn * _partitionData.SectorsPerCluster;
					// byteInCluster is added so the read covers the record's start within its
					// cluster. Example: 1024-byte records in 4096-byte clusters put record 3 at
					// byte 3072, so 4096 bytes (8 sectors of 512) are read.
					uint totalBytes = _mftRecordSize + (uint)byteInCluster;
					uint sectorCount = (totalBytes + _partitionData.BytesPerSector - 1) / _partitionData.BytesPerSector;

					// Read into temporary buffer
					byte[] tempBuffer = new byte[sectorCount * _partitionData.BytesPerSector];

					if (!ReadSectors(start, sectorCount, tempBuffer))
					{
						return false;
					}

					// Copy the record bytes we need into _recordBuffer
					Array.Copy(tempBuffer, (int)byteInCluster, _recordBuffer, 0, (int)_mftRecordSize);

					// Apply fixup
					return ApplyFixup(_recordBuffer);
				}
			}

			Console.Error.WriteLine($"VCN {targetVcn} not found in MFT runs");
			return false;
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine($"Exception in ReadMftRecord: {ex.Message}");
			return false;
		}
	}

	/// <summary>
	/// Prefetches a contiguous range of MFT records into the prefetch buffer for efficient sequential access.
	/// </summary>
	/// <param name="startRecord">First MFT record to prefetch.</param>
	/// <param name="count">Number of consecutive records to prefetch.</param>
	private bool PrefetchMftRecords(ulong startRecord, ulong count)
	{
		try
		{
			if (_prefetchBuffer == null || count == 0)
			{
				return false;
			}

			if (startRecord >= _mftEntries)
			{
				return false;
			}

			// Don't go beyond MFT bounds
			if (startRecord + count > _mftEntries)
			{
				count = _mftEntries - startRecord;
			}

			// Limit prefetcheable records to not exceed the buffer
			if (count > _prefetchCount)
			{
				count = _prefetchCount;
			}

			// Calculate where the first record starts in MFT
			ulong byteInMft = startRecord * _mftRecordSize;
			uint clusterSize = _partitionData.SectorsPerCluster * _partitionData.BytesPerSector;
			ulong startVcn = byteInMft / clusterSize;
			ulong byteInFirstCluster = byteInMft % clusterSize;

			// Batches must begin on a cluster boundary because whole clusters are copied to offset
			// 0 of the prefetch buffer. Scan keeps this true by stepping in multiples of
			// _prefetchCount.
			if (byteInFirstCluster != 0)
			{
				Console.Error.WriteLine("Prefetch start record must be cluster-aligned");
				return false;
			}

			// The window is marked valid before any read. Every failure path below resets it to
			// MaxValue, so GetMftRecord never serves a half-filled batch.
			_prefetchStartRecord = startRecord;
			_prefetchEndRecord = startRecord + count;

			// Calculate total bytes needed and how many clusters
			ulong totalBytesNeeded = count * _mftRecordSize;
			ulong clustersNeeded = (totalBytesNeeded + clusterSize - 1) / clusterSize;

			// Read the clusters that contain our records
			int targetOffset = 0;
			ulong processedClusters = 0;
			// The runs are expected in ascending VCN order. startVcn moves forward after each
			// read, so one pass can stitch a batch that spans several fragments of the MFT.
			foreach (var run in _mftRuns)
			{
				if (startVcn >= run.Vcn && startVcn < run.Vcn + run.Count)
				{
					ulong vcnOffsetInRun = startVcn - run.Vcn;
					ulong availableInRun = run.Count - vcnOffsetInRun;
					ulong clustersToRead = Math.Min(availableInRun, clustersNeeded - processedClusters);

					ulong lcn = run.Start + vcnOffsetInRun;
					ulong sector = lcn * _partitionData.SectorsPerCluster;
					uint sectorCount = (uint)(clustersToRead * _partitionData.SectorsPerCluster);

					// Read directly into prefetch buffer
					if (!ReadSectors(sector, sectorCount, _prefetchBuffer, targetOffset))
					{
						_prefetchStartRecord = ulong.MaxValue;
						_prefetchEndRecord = ulong.MaxValue;
						return false;
					}

					targetOffset += (int)(clustersToRead * clusterSize);
					processedClusters += clustersToRead;
					startVcn += clustersToRead;

					if (processedClusters >= clustersNeeded)
						break;
				}
			}

			return true;
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine($"Exception in PrefetchMftRecords: {ex.Message}");
			_prefetchStartRecord = ulong.MaxValue;
			_prefetchEndRecord = ulong.MaxValue;
			return false;
		}
	}

	/// <summary>
	/// Retrieves a specific MFT record, using the prefetch buffer if available or reading from disk otherwise.
	/// </summary>
	/// <param name="recordNumber">Zero-based MFT record index to retrieve.</param>
	private bool GetMftRecord(ulong recordNumber)
	{
		try
		{
			if (_recordBuffer == null || _prefetchBuffer == null)
			{
				return false;
			}

			// Check if record is in prefetch buffer
			if (recordNumber >= _prefetchStartRecord && recordNumber < _prefetchEndRecord)
			{
				// Copy from prefetch buffer
				ulong offsetInPrefetch = (recordNumber - _prefetchStartRecord) * _mftRecordSize;
				Array.Copy(_prefetchBuffer, (int)offsetInPrefetch, _recordBuffer, 0, (int)_mftRecordSize);

				// Apply fixup
				return ApplyFixup(_recordBuffer);
			}

			// Not in prefetch, read individually
			return ReadMftRecord(recordNumber);
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine($"Exception in GetMftRecord: {ex.Message}");
			return false;
		}
	}

	/// <summary>
	/// Validates and applies the NTFS fixup array to restore original record data.
	/// </summary>
	/// <param name="buffer">Buffer containing the MFT record.</param>
	private bool ApplyFixup(byte[] buffer)
	{
		try
		{
			if (buffer.Length < Marshal.SizeOf<MftRecordHeader>())
			{
				return false;
			}

			// Check signature
			MftRecordHeader header;
			fixed (byte* pBuffer = buffer)
			{
				header = Marshal.PtrToStructure<MftRecordHeader>((IntPtr)pBuffer);
			}

			if (header.Magic != MftRecordHeader.MAGIC_FILE)
			{
				return false;
			}

			// Get fixup information
			int offsetUpdateSequence = header.OffsetUpdateSequence;
			int updateSequenceSizeInWords = header.UpdateSequenceSizeInWords;

			// The array must lie fully inside the buffer before any entry is read. A corrupt
			// header fails here instead of throwing later.
			if (offsetUpdateSequence + updateSequenceSizeInWords * 2 > buffer.Length)
			{
				return false;
			}

			// Read fixup value
			ushort fixupValue = BitConverter.ToUInt16(buffer, offsetUpdateSequence);

			// Restore bytes at offsets
			for (int i = 1; i < updateSequenceSizeInWords; i++)
			{
				// The update sequence stride is always 512 bytes, so entry 1 restores bytes
				// 510-511 and entry 2 restores bytes 1022-1023.
				int bufferOffset = i * 512 - 2;
				if (bufferOffset + 2 > buffer.Length)
				{
					break;
				}

				ushort value = BitConverter.ToUInt16(buffer, offsetUpdateSequence + i * 2);
				buffer[bufferOffset] = (byte)(value & 0xFF);
				buffer[bufferOffset + 1] = (byte)((value >> 8) & 0xFF);
			}

			return true;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Scans the NTFS MFT for active and selectively for deleted files.
	/// </summary>
	/// <param name="progressCallback">Callback that can abort the operation and track progress.</param>
	/// <param name="deletedRecordsOnly">Whether to find only deleted files or all files.</param>
	/// <param name="considerFoundFileCallback">Callback that can be used to filter found files before they get added to the file list.</param>
	public override bool Scan(ProgressCallback? progressCallback = null, bool deletedRecordsOnly = false, ConsiderFoundFileCallback? considerFoundFileCallback = null)
	{
		// Initialize NTFS filesystem
		if (!Initialize())
		{
			Console.Error.WriteLine("Failed to initialize NTFS partition");
			return false;
		}

		Console.WriteLine($"NTFS Partition initialized:");
		Console.WriteLine($"  MFT Start LCN: {_mftStartLcn}");
		Console.WriteLine($"  MFT Record Size: {_mftRecordSize} bytes");
		Console.WriteLine($"  MFT Record Clusters: {_mftRecordClusters}");
		Console.WriteLine($"  MFT Entries: {_mftEntries}");
		Console.WriteLine($"  MFT Runs: {_mftRuns.Count}");

		// Clear any previous results
		_fileList.Clear();
		_deletedFileCount = 0;
		_deletedFolderCount = 0;
		_mftEntriesFinished = 0;
		_parentInfo.Clear();

		// Process MFT records
		for (ulong recordNumber = 0; recordNumber < _mftEntries; recordNumber++)
		{
			// Prefetch next batch if needed
			if (recordNumber >= _prefetchEndRecord)
			{
				if (!PrefetchMftRecords(recordNumber, _prefetchCount))
				{
					Console.Error.WriteLine($"Failed to prefetch MFT records at {recordNumber}");
					return false;
				}
			}

			// Process this MFT record
			if (!EnumerateMftRecord(recordNumber, deletedRecordsOnly, considerFoundFileCallback))
			{
				return false;
			}

			// Update progress
			_mftEntriesFinished++;
			if (progressCallback != null)
			{
				// _mftEntries is at least 1 here because the loop body ran. Example: 500 of 262144
				// records done reports 0, so progress moves in whole percent.
				byte progress = (byte)Math.Min(100, _mftEntriesFinished * 100 / _mftEntries);
				if (!progressCallback(progress))
				{
					// Callback returned false, abort the scan
					return false;
				}
			}
		}

		Console.WriteLine($"\nScan complete:");
		Console.WriteLine($"  Total files found: {_fileList.Count}");
		Console.WriteLine($"  Deleted files: {_deletedFileCount}");
		Console.WriteLine($"  Deleted folders: {_deletedFolderCount}");

		// Second pass: Build parent-child relationship tree
		if (!BuildDirectoryTree())
		{
			Console.Error.WriteLine("Warning: Failed to build complete directory tree");
		}

		// Return true even if some records failed to process
		return true;
	}

	/// <summary>
	/// Builds the directory tree by matching parent references with actual files.
	/// </summary>
	private bool BuildDirectoryTree()
	{
		try
		{
			// Create lookup dictionary indexed by (recordNumber, sequence)
			var fileLookup = new Dictionary<(ulong recordNumber, ushort sequence), FileInfo>();
			foreach (var file in _fileList)
			{
				var key = (file.RecordNumber, file.Sequence);
				if (!fileLookup.ContainsKey(key))
				{
					fileLookup[key] = file;
				}
			}

			// Build parent-child relationships
			int orphanedCount = 0;
			foreach (var file in _fileList)
			{
				// Root directory (MFT 5) has no parent
				if (file.RecordNumber == 5)
				{
					file.Level = 0;
					continue;
				}

				// Skip files without parent info
				if (!_parentInfo.TryGetValue(file.RecordNumber, out var parentRef))
				{
					file.Parent = null;
					file.Level = 0;
					orphanedCount++;
					continue;
				}

				var (parentRecordNumber, parentSequence) = parentRef;

				// Find parent in our list
				var parentKey = (parentRecordNumber, parentSequence);
				if (fileLookup.TryGetValue(parentKey, out var parent))
				{
					// Found parent - establish relationship
					file.Parent = parent;
					// The level comes from the parent's current value. A parent listed after its
					// child may still have its default level here, so levels are only exact when
					// parents come first in _fileList.
					file.Level = parent.Level + 1;

					// Add to parent's children collection
					if (!parent.Children.Contains(file))
					{
						parent.Children.Add(file);
					}
				}
				else
				{
					// Parent not found - this is an orphaned file
					file.Parent = null;
					file.Level = 0;
					orphanedCount++;
				}
			}

			if (orphanedCount > 0)
			{
				Console.WriteLine($"  Orphaned files (no parent found): {orphanedCount}");
			}

			return true;
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine($"Exception building directory tree: {ex.Message}");
			return false;
		}
	}

	/// <summary>
	/// Enumerates a single MFT record at the specified index and extracts file information.
	/// </summary>
	/// <param name="recordNumber">Zero-based MFT record index to enumerate.</param>
	/// <param name="deletedRecordsOnly">Whether to find only deleted files or all files.</param>
	/// <param name="considerFoundFileCallback">Callback that can be used to filter found files before they get added to the file list.</param>
	private bool EnumerateMftRecord(ulong recordNumber, bool deletedRecordsOnly, ConsiderFoundFileCallback? considerFoundFileCallback)
	{
		try
		{
			// Read MFT record with prefetch optimization
			if (!GetMftRecord(recordNumber))
			{
				return true; // Record couldn't be read, but don't fail scan
			}

			// Parse MFT record header
			MftRecordHeader header;
			fixed (byte* pBuffer = _recordBuffer)
			{
				header = Marshal.PtrToStructure<MftRecordHeader>((IntPtr)pBuffer);
			}

			// Check MFT record signature
			if (header.Magic != MftRecordHeader.MAGIC_FILE)
			{
				// Normal for unused records in MFT
				return true;
			}

			// Check if this is an extension record (BaseRecord != 0)
			// Extension records should not be reported as separate files
			if (header.BaseRecord.Value != 0)
			{
				// This is an extension record, skip it
				return true;
			}

			// Check deleted flag (bit 0 of Flags)
			// Note: This can also be a directory in rare cases
			bool isDeleted = (header.Flags & MftRecordHeader.FLAG_IN_USE) == 0;
			bool isDirectory = (header.Flags & MftRecordHeader.FLAG_DIRECTORY) != 0;

			// Filter based on deletedRecordsOnly parameter
			// isDeleted is false even for a deleted folder that accidentally still has children
			if (deletedRecordsOnly && !isDeleted && !isDirectory)
			{
				return true; // Skip non-deleted files (but keep deleted directories)
			}

			// Create new FileInfo for this record
			FileInfo fileInfo = new FileInfo
			{
				RecordNumber = recordNumber,
				Sequence = header.Sequence,
				IsDeleted = isDeleted,
				IsDirectory = isDirectory,
			};

			// GUI expectation: Reduce sequence number by one for deleted entries, so a sequence number is valid
			if (isDeleted && fileInfo.Sequence > 0)
			{
				fileInfo.Sequence--;
			}

			// Parse attributes and store parent reference for second pass
			ulong parentRecordNumber = 0;
			ushort parentSequence = 0;
			if (!ParseMftRecordAttributes(header, fileInfo, out parentRecordNumber, out parentSequence))
			{
				// If we can't find a name, skip this record
				return true;
			}

			// Store parent reference for second pass (will be replaced by actual FileInfo later)
			// Skip storing for MFT 5 (root directory)
			if (recordNumber != 5)
			{
				_parentInfo[recordNumber] = (parentRecordNumber, parentSequence);
			}

			// NOTE: These first 16 MFT Record numbers/directories are for system use only
			if (recordNumber < 16 && !isDirectory)
			{
				return true; // Skip system directories
			}

			// Check if file/folder should be hidden based the blacklist
			if (_blacklist.IsBlacklisted(fileInfo.Name))
			{
				return true; // Skip blacklisted files
			}

			// Apply custom filter
			if (considerFoundFileCallback != null)
			{
				if (!considerFoundFileCallback(fileInfo.Name))
				{
					return true;
				}
			}

			// Add file to list
			_fileList.Add(fileInfo);

			// Increment fast access properties
			if (isDeleted)
			{
				if (isDirectory)
				{
					_deletedFolderCount++;
				}
				else
				{
					_deletedFileCount++;
				}
			}

			return true;
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine($"Exception enumerating record {recordNumber}: {ex.Message}");
			return true; // Continue processing other records
		}
	}

	/// <summary>
	/// Parses attributes within an MFT record. Buffer must be initialized and valid.
	/// </summary>
	/// <param name="header">Parsed MFT record header.</param>
	/// <param name="fileInfo">File information object to populate.</param>
	/// <param name="parentRecordNumber">Output parameter for parent directory MFT record number.</param>
	/// <param name="parentSequence">Output parameter for parent directory sequence number.</param>
	private bool ParseMftRecordAttributes(MftRecordHeader header, FileInfo fileInfo, out ulong parentRecordNumber, out ushort parentSequence)
	{
		try
		{
			// Track if we found a valid name
			bool foundName = false;

			// Start from the first attribute
			int currentOffset = header.OffsetFirstAttribute;
			parentRecordNumber = 0;
			parentSequence = 0;

			// Parse attributes
			while (currentOffset < _recordBuffer!.Length && currentOffset < header.RecordSize)
			{
				// Parse attribute header
				AttributeHeader attrHeader;
				fixed (byte* pBuffer = &_recordBuffer[currentOffset])
				{
					attrHeader = Marshal.PtrToStructure<AttributeHeader>((IntPtr)pBuffer);
				}

				// End of attributes marker
				if (attrHeader.Type == AttributeHeader.TYPE_END)
				{
					break;
				}

				// Validate attribute length to prevent infinite loops
				if (attrHeader.Length == 0 || currentOffset + attrHeader.Length > _recordBuffer.Length)
				{
					// Invalid attribute, skip remaining
					break;
				}

				// Parse specific attributes we need
				switch (attrHeader.Type)
				{
					case AttributeHeader.TYPE_STANDARD_INFORMATION:
						ParseStandardInformation(currentOffset, attrHeader, fileInfo);
						break;

					case AttributeHeader.TYPE_FILE_NAME:
						if (ParseFileName(currentOffset, attrHeader, fileInfo, out ulong parentRec, out ushort parentSeq))
						{
							foundName = true;
							parentRecordNumber = parentRec;
							parentSequence = parentSeq;
						}
						break;

					case AttributeHeader.TYPE_DATA:
						// Only the unnamed stream is the file's content; named streams (e.g. Zone.Identifier) are not.
						if (attrHeader.NameLength == 0)
							ParseDataAttribute(currentOffset, attrHeader, fileInfo);
						break;
				}

				// Move to next attribute
				currentOffset += (int)attrHeader.Length;
			}

			// Return true only if we found a valid name
			return foundName && !string.IsNullOrEmpty(fileInfo.Name);
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine($"Exception parsing attributes: {ex.Message}");
			parentRecordNumber = 0;
			parentSequence = 0;
			return false;
		}
	}

	/// <summary>
	/// Parses the $STANDARD_INFORMATION attribute to extract timestamps and file attributes.
	/// </summary>
	/// <param name="offset">Byte offset within record buffer where attribute starts.</param>
	/// <param name="attrHeader">Parsed attribute header.</param>
	/// <param name="fileInfo">File information object to populate with timestamps and attributes.</param>
	private void ParseStandardInformation(int offset, AttributeHeader attrHeader, FileInfo fileInfo)
	{
		try
		{
			if (attrHeader.NonResident != 0)
			{
				return; // Standard Information should always be resident
			}

			// Parse resident attribute header
			ResidentAttributeInfo residentInfo;
			fixed (byte* pAttrData = &_recordBuffer![offset + Marshal.SizeOf<AttributeHeader>()])
			{
				residentInfo = Marshal.PtrToStructure<ResidentAttributeInfo>((IntPtr)pAttrData);
			}

			// Calculate offset to attribute data
			int dataOffset = offset + residentInfo.OffsetAttribute;
			if (dataOffset + Marshal.SizeOf<StandardInformationAttribute>() > _recordBuffer.Length)
			{
				return;
			}

			// Read timestamps
			StandardInformationAttribute attr;
			fixed (byte* pAttrData = &_recordBuffer[dataOffset])
			{
				attr = Marshal.PtrToStructure<StandardInformationAttribute>((IntPtr)pAttrData);
			}

			fileInfo.CreationTime = attr.CreationTime;
			fileInfo.WriteTime = attr.ModifiedTime;
			fileInfo.LastAccessTime = attr.ReadTime;

			// Read file attributes
			fileInfo.ReadOnly = (attr.Flags & StandardInformationAttribute.FLAG_READONLY) != 0;
			fileInfo.Hidden = (attr.Flags & StandardInformationAttribute.FLAG_HIDDEN) != 0;
			fileInfo.System = (attr.Flags & StandardInformationAttribute.FLAG_SYSTEM) != 0;
			fileInfo.Archive = (attr.Flags & StandardInformationAttribute.FLAG_ARCHIVE) != 0;
			fileInfo.Temporary = (attr.Flags & StandardInformationAttribute.FLAG_TEMP) != 0;
			fileInfo.Sparse = (attr.Flags & StandardInformationAttribute.FLAG_SPARSE) != 0;
			fileInfo.IsCompressed = (attr.Flags & StandardInformationAttribute.FLAG_COMPRESSED) != 0;
		}
		catch
		{
			// Ignore errors parsing standard information
		}
	}

	/// <summary>
	/// Parses the $FILE_NAME attribute to extract file name and parent directory reference.
	/// </summary>
	/// <param name="offset">Byte offset within record buffer where attribute starts.</param>
	/// <param name="attrHeader">Parsed attribute header.</param>
	/// <param name="fileInfo">File information object to populate with name.</param>
	/// <param name="parentRecordNumber">Output parameter for parent directory MFT record number.</param>
	/// <param name="parentSequence">Output parameter for parent directory sequence number.</param>
	private bool ParseFileName(int offset, AttributeHeader attrHeader, FileInfo fileInfo, out ulong parentRecordNumber, out ushort parentSequence)
	{
		parentRecordNumber = 0;
		parentSequence = 0;

		try
		{
			if (attrHeader.NonResident != 0)
			{
				return false; // FileName should always be resident
			}

			// Parse resident attribute header
			ResidentAttributeInfo residentInfo;
			fixed (byte* pAttrData = &_recordBuffer![offset + Marshal.SizeOf<AttributeHeader>()])
			{
				residentInfo = Marshal.PtrToStructure<ResidentAttributeInfo>((IntPtr)pAttrData);
			}

			// Calculate offset to attribute data
			int dataOffset = offset + residentInfo.OffsetAttribute;
			if (dataOffset + Marshal.SizeOf<FileNameAttribute>() > _recordBuffer.Length)
			{
				return false;
			}

			// Read file name attribute
			FileNameAttribute fileNameAttr;
			fixed (byte* pAttrData = &_recordBuffer[dataOffset])
			{
				fileNameAttr = Marshal.PtrToStructure<FileNameAttribute>((IntPtr)pAttrData);
			}

			// Skip namespace 2 (DOS 8.3 short name)
			if (fileNameAttr.NameSpace == 2 && !string.IsNullOrEmpty(fileInfo.Name))
			{
				// Already have a name (from Win32 namespace), don't overwrite
				return true;
			}

			// Extract file name (UTF-16)
			int nameOffset = dataOffset + Marshal.SizeOf<FileNameAttribute>();
			int nameLength = fileNameAttr.FileNameLength * 2; // WCHAR = 2 bytes

			if (nameOffset + nameLength <= _recordBuffer.Length)
			{
				string fileName = System.Text.Encoding.Unicode.GetString(_recordBuffer, nameOffset, nameLength);
				// Each later $FILE_NAME overwrites the name and parent. The last non-DOS one in
				// the record wins.
				fileInfo.Name = fileName;

				// MFT Reference is a 48-bit record number with 16-bit sequence number (MftReference)
				parentRecordNumber = fileNameAttr.ParentDirectory.RecordNumber;
				parentSequence = fileNameAttr.ParentDirectory.SequenceNumber;
				return true;
			}

			return false;
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Parses the $DATA attribute to extract file size and allocation information.
	/// </summary>
	/// <param name="offset">Byte offset within record buffer where attribute starts.</param>
	/// <param name="attrHeader">Parsed attribute header.</param>
	/// <param name="fileInfo">File information object to populate with size and allocation information.</param>
	private void ParseDataAttribute(int offset, AttributeHeader attrHeader, FileInfo fileInfo)
	{
		try
		{
			if (attrHeader.NonResident == 0)
			{
				// Resident attribute - data is stored in MFT record
				ResidentAttributeInfo residentInfo;
				fixed (byte* pAttrData = &_recordBuffer![offset + Marshal.SizeOf<AttributeHeader>()])
				{
					residentInfo = Marshal.PtrToStructure<ResidentAttributeInfo>((IntPtr)pAttrData);
				}

				fileInfo.Size = residentInfo.AttributeLength;
				fileInfo.Clusters = 0; // Resident files don't use clusters

				// Create fake run for resident data
				// VCN 0, Start = MFT record number, Count = 0, IsResident = true
				var fakeRun = new Run
				{
					Vcn = 0,
					Start = fileInfo.RecordNumber, // Store MFT record number
					Count = 0,
					IsResident = true,
				};
				fileInfo.Runs.Add(fakeRun);
			}
			else
			{
				// Non-resident attribute - data is in clusters
				NonResidentAttributeInfo nonResidentInfo;
				fixed (byte* pAttrData = &_recordBuffer![offset + Marshal.SizeOf<AttributeHeader>()])
				{
					nonResidentInfo = Marshal.PtrToStructure<NonResidentAttributeInfo>((IntPtr)pAttrData);
				}

				fileInfo.Size = nonResidentInfo.AttributeSize;
				uint clusterSize = _partitionData.SectorsPerCluster * _partitionData.BytesPerSector;
				// The allocated size is rounded up to whole clusters. Example: 10000 bytes in
				// 4096-byte clusters gives 3.
				fileInfo.Clusters = (nonResidentInfo.AllocatedAttributeSize + clusterSize - 1) / clusterSize;
				// The attribute flags override the compressed and sparse values taken from
				// $STANDARD_INFORMATION, and they also choose how runs are parsed below.
				fileInfo.IsCompressed = (attrHeader.Flags & AttributeHeader.FLAG_COMPRESSED) != 0;
				fileInfo.IsEncrypted = (attrHeader.Flags & AttributeHeader.FLAG_ENCRYPTED) != 0;
				fileInfo.Sparse = (attrHeader.Flags & AttributeHeader.FLAG_SPARSE) != 0;

				// Parse data runs
				int runOffset = offset + nonResidentInfo.OffsetDataRuns;
				List<Run> parsedRuns = [];

				if (ParseDataRuns(_recordBuffer, runOffset, parsedRuns, fileInfo.IsCompressed, fileInfo.Sparse))
				{
					fileInfo.Runs.AddRange(parsedRuns);
					// RunsComplete is set only when every run parsed. ReadCompressedFile returns 0
					// for files where it is false.
					fileInfo.RunsComplete = true;
				}
			}
		}
		catch
		{
			// Ignore errors parsing data attribute
		}
	}

	/// <summary>
	/// Reads file data from NTFS, decompressing compressed files.
	/// </summary>
	/// <param name="file">File information object.</param>
	/// <param name="buffer">Buffer to store read data.</param>
	/// <param name="fileByteIndex">Byte offset within file to start reading.</param>
	/// <param name="byteLength">Maximum bytes to read.</param>
	/// <returns>Number of bytes actually read.</returns>
	public override long ReadFile(FileInfo file, byte[] buffer, ulong fileByteIndex = 0, ulong byteLength = 0)
	{
		// NTFS compressed files need to be decompressed per compression unit
		if (file.IsCompressed)
		{
			return ReadCompressedFile(file, buffer, fileByteIndex, byteLength);
		}

		// Resident data lies in the file's MFT record, whose number its run holds.
		if (file.Runs.Find(r => r.IsResident) is { } resident)
		{
			return ReadResidentFile(resident.Start, buffer, fileByteIndex, byteLength);
		}

		// Default behaviour - return data as is
		return base.ReadFile(file, buffer, fileByteIndex, byteLength);
	}

	/// <summary>
	/// Reads the value of the unnamed resident $DATA attribute of an MFT record, from fileByteIndex on.
	/// </summary>
	private long ReadResidentFile(ulong recordNumber, byte[] buffer, ulong fileByteIndex, ulong byteLength)
	{
		if (buffer == null || !ReadMftRecord(recordNumber))
		{
			return 0;
		}

		MftRecordHeader header;
		fixed (byte* pRecord = &_recordBuffer![0])
		{
			header = Marshal.PtrToStructure<MftRecordHeader>((IntPtr)pRecord);
		}

		int offset = header.OffsetFirstAttribute;
		while (offset + Marshal.SizeOf<AttributeHeader>() < _recordBuffer.Length)
		{
			AttributeHeader attrHeader;
			fixed (byte* pAttr = &_recordBuffer[offset])
			{
				attrHeader = Marshal.PtrToStructure<AttributeHeader>((IntPtr)pAttr);
			}
			if (attrHeader.Type == AttributeHeader.TYPE_END || attrHeader.Length == 0)
			{
				return 0;
			}
			if (attrHeader.Type == AttributeHeader.TYPE_DATA && attrHeader.NameLength == 0 && attrHeader.NonResident == 0)
			{
				ResidentAttributeInfo info;
				fixed (byte* pInfo = &_recordBuffer[offset + Marshal.SizeOf<AttributeHeader>()])
				{
					info = Marshal.PtrToStructure<ResidentAttributeInfo>((IntPtr)pInfo);
				}
				if (fileByteIndex >= info.AttributeLength)
				{
					return 0;
				}
				ulong length = info.AttributeLength - fileByteIndex;
				if (byteLength != 0 && byteLength < length)
				{
					length = byteLength;
				}
				length = Math.Min(length, (ulong)buffer.Length);
				Array.Copy(_recordBuffer, offset + info.OffsetAttribute + (long)fileByteIndex, buffer, 0, (long)length);
				return (long)length;
			}
			offset += (int)attrHeader.Length;
		}
		return 0;
	}

	/// <summary>
	/// Reads compressed file data, decompressing compression units of 16 clusters.
	/// </summary>
	private long ReadCompressedFile(FileInfo file, byte[] buffer, ulong fileByteIndex, ulong byteLength)
	{
		try
		{
			if (file == null || buffer == null)
			{
				return 0;
			}

			if (!file.RunsComplete)
			{
				return 0;
			}

			if (file.Size == 0)
			{
				return 0;
			}

			// Adjust byteLength to file size if byteLength is 0 or exceeds remaining file size
			if (byteLength == 0)
			{
				// Zero means read to end of file. This runs before the range check, and the
				// subtraction wraps if the index is past the end, but the next check returns first
				// in that case.
				byteLength = file.Size - fileByteIndex;
			}

			if (fileByteIndex >= file.Size)
			{
				return 0;
			}

			if (fileByteIndex + byteLength > file.Size)
			{
				byteLength = file.Size - fileByteIndex;
			}

			uint clusterSize = _partitionData.SectorsPerCluster * _partitionData.BytesPerSector;
			byte[] unCompClusterBuffer = new byte[16 * clusterSize];
			byte[] runClustersBuffer = new byte[16 * clusterSize]; // Buffer for up to 16 clusters per chunk
			long targetIndex = 0;
			ulong remainingByteIndex = fileByteIndex;
			ulong remainingByteLength = byteLength;
			Run? lastRun = null;
			int currentRunIndex = 0;
			ulong runClusterOffset = 0;

			// Process the runs in chunks of up to 16 clusters (one compression unit)
			while (remainingByteLength > 0 && currentRunIndex < file.Runs.Count)
			{
				// Accumulate up to 16 clusters across runs
				List<Run> chunkRuns = [];
				ulong clusterAccumulator = 0;
				Run? sparseRun = null;

				while (currentRunIndex < file.Runs.Count)
				{
					Run fileRun = file.Runs[currentRunIndex];
					// Take only the part of the run that fits in the current 16-cluster unit
					ulong take = Math.Min(fileRun.Count - runClusterOffset, 16 - clusterAccumulator);
					lastRun = new Run
					{
						Vcn = fileRun.Vcn + runClusterOffset,
						Start = fileRun.IsSparse ? 0 : fileRun.Start + runClusterOffset,
						Count = take,
						IsSparse = fileRun.IsSparse,
						IsCompressed = fileRun.IsCompressed,
						IsResident = fileRun.IsResident,
					};
					runClusterOffset += take;
					if (runClusterOffset >= fileRun.Count)
					{
						currentRunIndex++;
						runClusterOffset = 0;
					}

					// Treat sparse runs specially - they end a compressed chunk
					if (lastRun.IsSparse && clusterAccumulator > 0)
					{
						sparseRun = lastRun;
						break;
					}

					chunkRuns.Add(lastRun);
					clusterAccumulator += lastRun.Count;

					if (clusterAccumulator >= 16)
					{
						break;
					}
				}

				// Consider previous sparse run, see above
				ulong bytesInChunk = 16 * clusterSize;
				// A compressed unit always expands to 16 clusters, so the skip logic counts it as
				// a full unit whatever its stored size.
				if (sparseRun != null)
				{
					bytesInChunk = (ulong)unCompClusterBuffer.Length;
				}
				else if (clusterAccumulator > 0)
				{
					bytesInChunk = clusterAccumulator * clusterSize;
				}

				// Skip chunks that lie entirely before the requested offset
				if (bytesInChunk > 0 && bytesInChunk <= remainingByteIndex)
				{
					remainingByteIndex -= bytesInChunk;
					continue;
				}

				// Handle reading
				if (sparseRun != null && clusterAccumulator < 16)
				{
					ulong chunkSize = clusterAccumulator * clusterSize;
					ulong remainingInChunk = 0;

					foreach (var run in chunkRuns)
					{
						// Stored clusters of the unit are packed back to back in
						// unCompClusterBuffer. The last argument is the byte offset where each
						// run's data is placed.
						if (!ReadRunData(run, unCompClusterBuffer, 0, run.Count, (int)remainingInChunk))
						{
							return targetIndex;
						}

						remainingInChunk += run.Count * clusterSize;
					}

					ulong runSizeNormal = chunkSize;
					ulong runSize = 0;

					// Decompress
					int status = NativeMethods.RtlDecompressBuffer(
						NativeMethods.COMPRESSION_FORMAT_LZNT1,
						runClustersBuffer,
						(uint)unCompClusterBuffer.Length,
						unCompClusterBuffer,
						(uint)runSizeNormal,
						out uint finalUncompressedSize
					);

					// A failed decompression yields a zeroed full unit, so reading goes on with
					// zeros rather than stopping.
					if (status != 0)
					{
						Array.Clear(runClustersBuffer, 0, runClustersBuffer.Length);
						runSize = (ulong)runClustersBuffer.Length;
					}
					else
					{
						runSize = (ulong)finalUncompressedSize;
					}

					ulong decompressedByteIndex = remainingByteIndex;
					// This runs before the bounds check below. If the index is past runSize the
					// subtraction wraps, but the copy is then skipped.
					ulong bytesToCopy = Math.Min(runSize - decompressedByteIndex, remainingByteLength);

					if (decompressedByteIndex < runSize)
					{
						Array.Copy(runClustersBuffer, (int)decompressedByteIndex, buffer, targetIndex, (int)bytesToCopy);
						targetIndex += (long)bytesToCopy;
						remainingByteLength -= bytesToCopy;
					}

					remainingByteIndex = 0;
				}
				else
				{
					// Plain path for uncompressed units. Example: a 5000-byte offset with
					// 4096-byte clusters skips 1 cluster and then 904 bytes inside the next.
					ulong vcnToSkip = remainingByteIndex;

					foreach (Run run in chunkRuns)
					{
						ulong runBytes = run.Count * clusterSize;

						if (runBytes <= vcnToSkip)
						{
							vcnToSkip -= runBytes;
							continue;
						}

						// Partial read
						ulong clustersToSkip = vcnToSkip / clusterSize;
						ulong bytesToSkip = vcnToSkip % clusterSize;
						ulong clustersAvailable = Math.Min(
							run.Count - clustersToSkip,
							(remainingByteLength + bytesToSkip + clusterSize - 1) / clusterSize
						);

						byte[] tempBuffer = new byte[clustersAvailable * clusterSize];

						if (!ReadRunData(run, tempBuffer, clustersToSkip, clustersAvailable))
						{
							return targetIndex;
						}

						ulong bytesToCopy = Math.Min((ulong)tempBuffer.Length - bytesToSkip, remainingByteLength);
						Array.Copy(tempBuffer, (int)bytesToSkip, buffer, targetIndex, (int)bytesToCopy);

						targetIndex += (long)bytesToCopy;
						remainingByteLength -= bytesToCopy;
						vcnToSkip = 0;

						if (remainingByteLength == 0)
						{
							break;
						}
					}

					remainingByteIndex = 0;
				}
			}

			return targetIndex;
		}
		catch (Exception ex)
		{
			Console.Error.WriteLine("Error reading compressed file: " + ex.Message);
			return 0;
		}
	}
}
