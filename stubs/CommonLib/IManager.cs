// Stand-in for the platform's CommonLib.IManager: managers joined by inputs and sinks. A manager's
// input, once accepted by another manager, carries requests to that manager's Request; the accepting
// manager answers through the input's OnResponse / OnEvent / OnMedia.
using System.Collections.Generic;

namespace CommonLib.IManager
{
    public class BaseMan
    {
        protected MAN_TYPE m_nManType;
        private List<IManInput> m_lstInput = new List<IManInput>();
        private List<IManInputSink> m_lstInputSink = new List<IManInputSink>();

        public void AddInput(IManInput Input)
        {
            lock (m_lstInput)
            {
                m_lstInput.Add(Input);
            }
        }

        public void ClearInput()
        {
            lock (m_lstInput)
            {
                m_lstInput.Clear();
            }
        }

        public IManInput GetInput(MAN_TYPE nDestManType)
        {
            lock (m_lstInput)
            {
                return m_lstInput.Find(x => x.m_nDestManType == nDestManType);
            }
        }

        public void AddInputSink(IManInputSink InputSink)
        {
            lock (m_lstInputSink)
            {
                m_lstInputSink.Add(InputSink);
            }
        }

        public void ClearInputSink()
        {
            lock (m_lstInputSink)
            {
                m_lstInputSink.Clear();
            }
        }

        /// <summary>The accepted input whose owner is of the given type (the way back to a requestor).</summary>
        public IManInput GetAcceptedInput(MAN_TYPE nManType)
        {
            lock (m_lstInputSink)
            {
                IManInputSink pSink = m_lstInputSink.Find(x => x.m_Input != null && x.m_Input.ManType == nManType);
                return pSink == null ? null : pSink.m_Input;
            }
        }

        public virtual int AcceptInput(IManInput Input)
        {
            IManInputSink pInputSink = new IManInputSink(this, Input.ManType);
            AddInputSink(pInputSink);
            return pInputSink.AcceptInput(Input);
        }

        public virtual int StartService()
        {
            return 0;
        }

        public virtual int StopService()
        {
            return 0;
        }

        public virtual int OnEvent(EventObj EvtObj)
        {
            return 0;
        }

        public virtual int OnMedia(MediaObj MedObj)
        {
            return 0;
        }

        public virtual int Request(ref RequestObj ReqObj)
        {
            return 0;
        }

        public virtual int RequestEx(ref RequestObj ReqObj, MAN_TYPE nManType)
        {
            return 0;
        }

        public virtual int OnResponse(RequestObj ResObj)
        {
            return 0;
        }

        public virtual int OnResponseEx(RequestObj ResObj)
        {
            return 0;
        }
    }

    public class IManInput
    {
        protected MAN_TYPE m_nManType;
        public MAN_TYPE m_nDestManType;
        protected BaseMan m_BaseMan;
        internal IManInputSink m_Sink;

        protected IManInput()
        {
        }

        public IManInput(BaseMan BaseMan, MAN_TYPE nManType, MAN_TYPE nDestManType)
        {
            m_BaseMan = BaseMan;
            m_nManType = nManType;
            m_nDestManType = nDestManType;
        }

        public MAN_TYPE ManType
        {
            get { return m_nManType; }
        }

        public virtual int OnResponse(RequestObj ResObj)
        {
            return m_BaseMan.OnResponse(ResObj);
        }

        public virtual int OnEvent(EventObj EvtObj)
        {
            return m_BaseMan.OnEvent(EvtObj);
        }

        public virtual int OnMedia(MediaObj MedObj)
        {
            return m_BaseMan.OnMedia(MedObj);
        }

        public int Request(ref RequestObj ReqObj)
        {
            if (m_Sink == null)
            {
                return -1;
            }
            return m_Sink.Request(ref ReqObj);
        }
    }

    public class IManInputSink
    {
        protected MAN_TYPE m_nManType;
        protected MAN_TYPE m_nDestManType;
        protected BaseMan m_BaseMan;
        internal IManInput m_Input;

        protected IManInputSink()
        {
        }

        public IManInputSink(BaseMan BaseMan, MAN_TYPE nDestManType)
        {
            m_BaseMan = BaseMan;
            m_nDestManType = nDestManType;
        }

        public virtual int Request(ref RequestObj ReqObj)
        {
            return m_BaseMan.Request(ref ReqObj);
        }

        public int AcceptInput(IManInput Input)
        {
            m_Input = Input;
            Input.m_Sink = this;
            return 0;
        }
    }
}
