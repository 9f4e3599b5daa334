//-----------------------------------------------------------------------------
//- StdAfx.h : include file for standard system include files
#pragma once

#include "arxsdk.h"
#include "..\SampleDbx\SampleEntity.h"
