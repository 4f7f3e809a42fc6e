/* Stand-in for HpBLogic.dll, which classifies a battery from the readings BatteryTest gathers.
   The result is a set of failure bits, 0 when the battery passes:
   0x01 deep discharge (BatteryTest found a cell between 1 and 2999 mV),
   0x02 low capacity (BatteryTest's ChargeCapacity, the health percentage scaled to 95%, is below 50).
   No result has a bit of 0xF0 set, which would make BatteryTest retry. */
#include <stdint.h>

#define BLOGIC_PASS 0x00
#define BLOGIC_DEEP_DISCHARGE 0x01
#define BLOGIC_LOW_CAPACITY 0x02
#define BLOGIC_MIN_CHARGE_CAPACITY 50

/* BatteryTest's BatteryInfo, passed by value: thirteen 16-bit fields in declaration order. */
typedef struct
{
    uint16_t CellVoltage1;
    uint16_t CellVoltage2;
    uint16_t CellVoltage3;
    uint16_t CellVoltage4;
    uint16_t Current;
    uint16_t CycleCount;
    uint16_t DesignCapacity;
    uint16_t DesignVoltage;
    uint16_t FullChargeCapacity;
    uint16_t MaxError;
    uint16_t StatusWord;
    uint16_t Temperature;
    uint16_t Voltage;
} BatteryInfo;

/* The bool arguments arrive as 4-byte Win32 BOOLs, the default marshalling of bool. */
uint16_t BatteryFunctionalTest(BatteryInfo BattInfo, int bACPowerOn, uint16_t uiChargeCapacity, int bChargeTest,
                               int bMultiBatteryCharge, int bTempCharge, int bDeepDischarge, int bFullCharge)
{
    uint16_t uiResult = BLOGIC_PASS;
    if (bDeepDischarge)
        uiResult |= BLOGIC_DEEP_DISCHARGE;
    if (uiChargeCapacity < BLOGIC_MIN_CHARGE_CAPACITY)
        uiResult |= BLOGIC_LOW_CAPACITY;
    return uiResult;
}
