//-----------------------------------------------------------------------------
//----- acrxEntryPoint.cpp
//-----------------------------------------------------------------------------
#include "StdAfx.h"

//-----------------------------------------------------------------------------
#define szRDS _RXST("Adsk")

//-----------------------------------------------------------------------------
//----- ObjectARX EntryPoint
class CSampleArxApp : public AcRxArxApp {

public:
	CSampleArxApp () : AcRxArxApp () {}

	virtual AcRx::AppRetCode On_kInitAppMsg (void *pkt) {
		AcRx::AppRetCode retCode =AcRxArxApp::On_kInitAppMsg (pkt) ;
		return (retCode) ;
	}

	virtual AcRx::AppRetCode On_kUnloadAppMsg (void *pkt) {
		AcRx::AppRetCode retCode =AcRxArxApp::On_kUnloadAppMsg (pkt) ;
		return (retCode) ;
	}

	virtual void RegisterServerComponents () {
	}

	// - AdskSample.Hello command (do not rename)
	static void AdskSampleHello(void)
	{
		acutPrintf (_T("\nHello from SampleArx")) ;
	}

	// - AdskSample.AddEntity command (do not rename)
	static void AdskSampleAddEntity(void)
	{
		// Add your code for command AdskSample.AddEntity here
	}

	// ----- ads_sampleadd symbol (do not rename)
	static int ads_sampleadd(void)
	{
		struct resbuf *pArgs =acedGetArgs () ;
		acedRetVoid () ;
		return (RSRSLT) ;
	}
} ;

//-----------------------------------------------------------------------------
IMPLEMENT_ARX_ENTRYPOINT(CSampleArxApp)

ACED_ARXCOMMAND_ENTRY_AUTO(CSampleArxApp, AdskSample, Hello, HELLO, ACRX_CMD_TRANSPARENT, NULL)
ACED_ARXCOMMAND_ENTRY_AUTO(CSampleArxApp, AdskSample, AddEntity, ADDENTITY, ACRX_CMD_MODAL | ACRX_CMD_DOCREADLOCK, NULL)
ACED_ADSSYMBOL_ENTRY_AUTO(CSampleArxApp, sampleadd, false)
