using System;
using System.Collections.Generic;

namespace Reader.BU01
{
	/// <summary>
	/// 
	/// </summary>
	public interface IReader
	{
		/// <summary>
		/// 
		/// </summary>
		/// <param name="portName"></param>
		void Open(string portName);
		/// <summary>
		/// 
		/// </summary>
		void Close();
		/// <summary>
		/// 获取版本信息
		/// </summary>
		/// <returns></returns>
		string GetVersion();

		/// <summary>
		/// 查询读块 成功：返回读块内容
		/// </summary>
		/// <param name="password"></param>
		/// <param name="epcLength"></param>
		/// <param name="epcBytes"></param>
		/// <param name="bank"></param>
		/// <param name="offset"></param>
		/// <param name="length"></param>
		/// <returns></returns>
		byte[] Read(UInt32 password, UInt16 epcLength, byte[] epcBytes, Bank bank, UInt16 offset, UInt16 length);
		/// <summary>
		/// 
		/// </summary>
		/// <param name="password"></param>
		/// <param name="epcLength"></param>
		/// <param name="epcBytes"></param>
		/// <param name="bank"></param>
		/// <param name="offset"></param>
		/// <param name="length"></param>
		/// <param name="data"></param>
		void Write(UInt32 password, UInt16 epcLength, byte[] epcBytes, Bank bank, UInt16 offset, UInt16 length, byte[] data);
		/// <summary>
		/// 
		/// </summary>
		/// <param name="password"></param>
		/// <param name="epcLength"></param>
		/// <param name="epcBytes"></param>
		/// <param name="region"></param>
		/// <param name="action"></param>
		void Lock(UInt32 password, UInt16 epcLength, byte[] epcBytes, LockRegion region, LockAction action);
		/// <summary>
		/// 
		/// </summary>
		/// <param name="password"></param>
		/// <param name="epcLength"></param>
		/// <param name="epcBytes"></param>
		void Kill(UInt32 password, UInt16 epcLength, byte[] epcBytes);
		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		byte GetBattery();
		/// <summary>
		/// 
		/// </summary>
		/// <param name="status"></param>
		void SetBeep(byte status);
		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		byte GetBeep();
		/// <summary>
		/// Returns the raw reply bytes. It throws err_read when fewer than two bytes arrive or the
		/// first two are both zero.
		/// </summary>
		byte[] ReadTagTemperature(UInt32 password, UInt16 epcLength, byte[] epcBytes);

		/// <summary>
		/// 查询信道
		/// </summary>
		/// <returns></returns>
		byte GetChannel();

		/// <summary>
		/// 设置信道
		/// </summary>
		/// <param name="channel"></param>
		void SetChannel(byte channel);
		/// <summary>
		/// 读灯控制 读灯功能用户设置参数,用于3个读灯状态
		/// </summary>
		/// <param name="leftStatus"></param>
		/// <param name="middleStatus"></param>
		/// <param name="rightStatus"></param>
		void SetLightIndicator(byte leftStatus, byte middleStatus, byte rightStatus);
		/// <summary>
		/// Returns three status bytes in the same left, middle, right order that SetLightIndicator
		/// takes.
		/// </summary>
		byte[] GetLightIndicator();
		void SetSerialNumber(byte[] serialNumber);
		/// <summary>
		/// Returns the reply data unchanged.
		/// </summary>
		byte[] GetSerialNumber();

		/// <summary>
		/// 获取射频模块功率
		/// </summary>
		/// <returns></returns>
		UInt16 GetPower();
		/// <summary>
		/// 设置射频模块功率
		/// </summary>
		/// <param name="power"></param>
		void SetPower(UInt16 power);
		/// <summary>
		/// The mask bit count is sent as a single byte, so masks longer than 31 bytes do not fit.
		/// </summary>
		void Select(byte[] epcBytes);
		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		Parameters GetQueryParameters();
		/// <summary>
		/// Session, target and Q are packed into two bytes. Keep session within 0 to 3, target 0 or
		/// 1 and Q 0 to 15, or bits spill into neighbouring fields.
		/// </summary>
		void SetQueryParameters(byte session, byte target, byte Q);
		/// <summary>
		/// An error reply ends the list without an exception, so the result may be empty.
		/// </summary>
		List<Tag> Inventory();
		byte ControlPA(byte action);
		/// <summary>
		/// The name is sent as ASCII bytes with no length limit checked.
		/// </summary>
		void SetName(string name);
		void SetArea(Area area);
		Area GetArea();
	}
}
