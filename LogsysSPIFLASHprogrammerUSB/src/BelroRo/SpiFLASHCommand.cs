/*
 * Maps SPI flash operations to their one-byte instruction codes for status, read, program, erase
 * and JEDEC ID commands.
 */
namespace BelroRo
{
	enum SpiFLASHCommand
	{
		WriteEnable = 0x06,
		WriteDisable = 0x04,
		ReadStatusRegister = 0x05,
		WriteStatusRegister = 0x01,
		ReadData = 0x03,
		PageProgram = 0x02,
		Erase64KByte = 0xD8,
		Erase4Kbyte = 0x20,
		ChipErase = 0xC7,
		ReadJedecID = 0x9F,

		SectorUnprotect = 0x39
	}
}
